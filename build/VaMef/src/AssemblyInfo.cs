using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("VisualAssist.Tests")]

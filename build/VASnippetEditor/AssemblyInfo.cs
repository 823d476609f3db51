[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("VisualAssist.Tests")]

using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("VisualAssist.Tests")]
[assembly: InternalsVisibleTo("VaMef")] // EnhancedMacroResolver (017) calls ParseResultsInfo2

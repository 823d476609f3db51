internal sealed partial class Module1
{
    internal static string BuildSuffixedName(string baseName, string name, string suffix)
    {
        // A null or empty suffix, or one starting with NUL, counts as absent.
        if (!string.IsNullOrEmpty(suffix) && suffix[0] != '\0')
        {
            return baseName + "_" + name + "_" + suffix;
        }
        // Without a suffix, ("a", "b", null) gives "a_b_1".
        return baseName + "_" + name + "_1";
    }
}

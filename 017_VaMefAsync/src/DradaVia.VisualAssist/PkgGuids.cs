/*
 * Holds the package identifier as a string constant, usable in attributes, and as a parsed Guid.
 */
using System;

namespace DradaVia.VisualAssist
{
    internal static class PkgGuids
    {
        public const string PackageGuidString = "63bbd0d0-98ce-4ad4-b66d-45f1cdf72454";
        public static readonly Guid PackageGuid = new Guid(PackageGuidString);
    }
}

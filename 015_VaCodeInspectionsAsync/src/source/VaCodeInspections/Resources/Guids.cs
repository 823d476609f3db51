/*
 * Holds the package's identifiers in two forms: string constants, which can appear in attribute
 * arguments and other compile-time contexts, and Guid values parsed from those strings once when
 * the class is initialized. Each Guid field is built from the string constant with the matching
 * name, so changing an identifier means editing only its string.
 */
using System;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Helper class that exposes all GUIDs used across VS package.
    /// </summary>
    internal static class PkgGuids
    {
        public const string guidVaCodeInspectionsPkgString = "3606fe1f-0d41-407b-92ff-509729da3fa6";
        public const string guidImagesString = "828d0048-b8e4-4b78-84f9-166f9ec91431";
        public const string guidVaCodeInspectionsCmdSetString = "b5adf94c-fe6d-4bf3-a969-02bce5fddb75";
        public const string guidVaCommandsCmdSetString = "3F3C69F3-FAC7-48b1-87F5-8E05759096EB";

        public const string guidQuickFixDynamicMenuCmdSetString = "F44E9E2B-35FF-4045-AF16-915BA7B99CDC";

        public static readonly Guid guidVaCodeInspectionsPkg = new Guid(guidVaCodeInspectionsPkgString);
        public static readonly Guid guidImages = new Guid(guidImagesString);
        public static readonly Guid guidVaCodeInspectionsCmdSet = new Guid(guidVaCodeInspectionsCmdSetString);
        public static readonly Guid guidVaCommandsCmdSet = new Guid(guidVaCommandsCmdSetString);
        public static readonly Guid guidQuickFixDynamicMenuCmdSet = new Guid(guidQuickFixDynamicMenuCmdSetString);
    };
}

/*
 * Reads the IDE's environment font name and size from the Visual Studio font and color storage
 * service. It opens the environment font category read-only, reads a LOGFONTW and converts its
 * face name and height. It falls back to the FontInfo form of GetFont when that read fails or
 * yields an empty or "Automatic" name. Once opened, the category is closed in a finally block, and
 * the method reports success only when one of the reads produced usable data.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VaWPFTheming
{
    /// <summary>
    /// Easy access to some common IDE properties
    /// </summary>
    public class IDEProperties
    {
        /// <summary>
        /// allow reading the font name and size of the environment
        /// for icon overlays, etc.
        /// </summary>
        /// <param name="fontName"></param>
        /// <param name="fontHeight"></param>
        /// <returns></returns>
        public static bool GetEnvironmentFontInfo(ref string fontName, ref int fontHeight, bool useFontInfoSize = false)
        {
            // Without the service there is nothing to read, so the method skips to the final false
            // and leaves both ref arguments untouched.
            var fontAndColorStorage = Package.GetGlobalService(typeof(SVsFontAndColorStorage)) as IVsFontAndColorStorage;
            if (fontAndColorStorage != null)
            {
                // Environment font category
                Guid fclsidFontCategory = new Guid(0x1F987C00, 0xE7C4, 0x4869, 0x8A, 0x17, 0x23, 0xFD, 0x60, 0x22, 0x68, 0xB0);
                // Defaults are loaded so unset values still come back, and the read-only flag
                // means nothing is written to storage.
                int hr = fontAndColorStorage.OpenCategory(ref fclsidFontCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_NOAUTOCOLORS | __FCSTORAGEFLAGS.FCSF_READONLY));
                if (hr == VSConstants.S_OK)
                {
                    try
                    {
                        // GetFont fills caller-supplied arrays, so a one-element array receives
                        // the single LOGFONTW; passing null for the FontInfo array asks only for
                        // this form.
                        LOGFONTW[] logFonts = new LOGFONTW[1];
                        hr = fontAndColorStorage.GetFont(logFonts, null);
                        if (hr == VSConstants.S_OK)
                        {
                            var faceName = logFonts[0].lfFaceName;
                            // The face name is a fixed ushort buffer ended by a null, so the byte
                            // count is the characters before the first null times two. For
                            // example, "Consolas" gives 8 characters and 16 bytes.
                            var lf = new byte[Array.IndexOf(faceName, (ushort)0) * Marshal.SizeOf(typeof(ushort))];
                            Buffer.BlockCopy(faceName, 0, lf, 0, lf.Length);
                            fontName = Encoding.Unicode.GetString(lf);

                            // LOGFONT heights may be negative to denote character height, so only
                            // the magnitude is kept; -12 becomes 12.
                            fontHeight = Math.Abs(logFonts[0].lfHeight);

                            // An empty or "Automatic" font name is treated as an error
                            if (string.IsNullOrWhiteSpace(fontName) || "Automatic".Equals(fontName))
                            {
                                // E_FAIL = 0x80004005
                                hr = unchecked((int)0x80004005);
                            }

                            // Optionally use the point size instead
                            if (useFontInfoSize && hr == 0)
                            {
                                // The point size replaces the LOGFONT height here, with 9 used
                                // when the storage marks the point size as not valid.
                                FontInfo[] fontInfo = new FontInfo[1];
                                if (fontAndColorStorage.GetFont(null, fontInfo) == VSConstants.S_OK && fontInfo[0].bPointSizeValid != 0)
                                {
                                    fontHeight = Math.Abs(Convert.ToInt32(fontInfo[0].wPointSize));
                                }
                                else
                                {
                                    fontHeight = 9;
                                }
                            }
                        }

                        // the above may fail, so try GetFont with FontInfo
                        if (hr != VSConstants.S_OK)
                        {
                            // This path also takes the face name from FontInfo, replacing a name
                            // rejected above.
                            FontInfo[] fontInfo = new FontInfo[1];
                            if (fontAndColorStorage.GetFont(null, fontInfo) == VSConstants.S_OK)
                            {
                                if (fontInfo[0].bPointSizeValid != 0)
                                {
                                    fontHeight = Math.Abs(Convert.ToInt32(fontInfo[0].wPointSize));
                                }
                                else
                                {
                                    fontHeight = 9;
                                }

                                fontName = fontInfo[0].bstrFaceName;
                            }
                            else
                            {
                                // E_FAIL = 0x80004005
                                hr = unchecked((int)0x80004005);
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if a GetFont call throws, so the opened category is never left
                        // open.
                        fontAndColorStorage.CloseCategory();
                    }

                    // When this is false, fontName and fontHeight may already hold values written
                    // above, so callers should read them only after a true result.
                    return (hr == VSConstants.S_OK);
                }
            }        

            return false;
        }
}
}

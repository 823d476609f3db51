/*
 * Exports two MEF parts. VaMefService reads a color for a named entry from the editor format map
 * and returns it as a packed uint with an HRESULT status. It also opens an options dialog by
 * finding or loading the VAOpsWinNet assembly and invoking its static ShowOptionsDialog through
 * reflection. Its imported fields are set by MEF composition, and the color path must run on the
 * UI thread. VaDpiHelper forwards each DPI query to DpiHelper.
 */
namespace DradaVia.VisualAssist
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.ComponentModel.Composition;
    using System.Reflection;
    using VaWPFTheming;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio.Shell;
    using System.Windows;

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Pascal case desired for this exported class")]
    [Export(typeof(MEF.IVaMefService))]
    [Guid("6065F1B6-A1FE-4312-91CA-B210E3D7530C")]
    [ComVisible(true)]
    internal class VaMefService : MEF.IVaMefService
    {
        [Import]
        internal IEditorFormatMapService EditorFormatMapService;

        [Import]
        internal IVsEditorAdaptersFactoryService AdaptersFactoryService;

        /// <summary>
        /// Stays null unless composition supplies it; GetActiveTextView then returns null and
        /// GetEditorColor falls back to the "text" format map.
        /// </summary>
        [Import(typeof(SVsServiceProvider))]
        IServiceProvider serviceProvider = null;

        /// <summary>
        /// Gets IVsTextManager from the service provider, asks it for the active view and converts
        /// that IVsTextView to an IWpfTextView through the adapters service; a missing service or
        /// failed call yields null.
        /// </summary>
        private IWpfTextView GetActiveTextView()
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetActiveTextView");
            IVsTextManager textMgrService = serviceProvider?.GetService(typeof(SVsTextManager)) as IVsTextManager;
            if (textMgrService is null)
                return null;
            IVsTextView vsTextView = null;
            // The first argument 1 requires the view to have focus and the null buffer accepts a
            // view on any buffer; a failed HRESULT and a null view both end the lookup.
            if (ErrorHandler.Failed(textMgrService.GetActiveView(1, null, out vsTextView))|| vsTextView == null)
                return null;
            return AdaptersFactoryService.GetWpfTextView(vsTextView);
        }

        /// <summary>
        /// Returns 0 and the color for the format-map entry named by text, or E_FAIL with pColor
        /// left at uint.MaxValue when there is no format map, no entry or no usable color.
        /// </summary>
        public int GetEditorColor(string text, out UInt32 pColor)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetEditorColor");
            pColor = uint.MaxValue;
            if (EditorFormatMapService != null)
            {
                IWpfTextView txtView = GetActiveTextView();

                IEditorFormatMap fmap;
                // Uses the active view's own format map when a view is found, otherwise the shared
                // map for the "text" category.
                fmap = txtView is not null ? EditorFormatMapService.GetEditorFormatMap(txtView) : EditorFormatMapService.GetEditorFormatMap("text");

                if (fmap != null)
                {
                    ResourceDictionary rd;
                    rd = fmap.GetProperties(text);
                    if (rd != null)
                    {
                        System.Windows.Media.SolidColorBrush brush;
                        bool IsBackground;
                        // The entry name picks the side: any name containing "Background" reads
                        // the background keys, every other name reads the foreground keys.
                        IsBackground = text.Contains("Background");
                        {
                            String brushColor;
                            brushColor = IsBackground ? "Background" : "Foreground";
                            // A SolidColorBrush under "Background" or "Foreground" is tried first;
                            // only when it is absent or not a solid brush does the second block
                            // try the plain Color keys.
                            if (rd.Contains(brushColor))
                            {
                                brush = rd[brushColor] as System.Windows.Media.SolidColorBrush;
                                if (brush != null)
                                {
                                    // Packs as 0x00BBGGRR with alpha dropped; for R=0x12, G=0x34,
                                    // B=0x56 this gives 0x00563412.
                                    pColor = (uint)(brush.Color.R | (brush.Color.G << 8) | (brush.Color.B << 16));
                                    return 0;
                                }
                            }
                        }
                        {
                            String brushColor;
                            brushColor = IsBackground ? "BackgroundColor" : "ForegroundColor";
                            System.Windows.Media.Color color;
                            if (rd.Contains(brushColor))
                            {
                                object rdValue;
                                rdValue = rd[brushColor];
                                if (rdValue is System.Windows.Media.Color)
                                {
                                    color = (System.Windows.Media.Color)rdValue;
                                    pColor = color.R | (uint)(color.G << 8) | (uint)(color.B << 16);
                                    return 0;
                                }
                            }
                        }
                    }
                }
            }
            return Microsoft.VisualStudio.VSConstants.E_FAIL;
        }

        /// <summary>
        /// Returns the HRESULT produced by VAOpsWinNet's ShowOptionsDialog, or E_FAIL when the
        /// assembly, the Loader type or a matching method cannot be found.
        /// </summary>
        public int OpenWPFOptionsDialog(IntPtr arg)
        {
            {
                Assembly opsAssembly = null;
                // The assembly is first looked up by simple name among those already loaded in the
                // AppDomain; a disk load happens only when none matches.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    if (assembly.GetName().Name == "VAOpsWinNet")
                    {
                        opsAssembly = assembly;
                        break;
                    }
                }
                if (opsAssembly == null)
                {
                    try
                    {
                        // Falls back to VAOpsWinNet.dll beside this assembly's own file; any
                        // exception while building the path or loading it turns into E_FAIL.
                        var directory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        var path = System.IO.Path.Combine(directory, "VAOpsWinNet.dll");
                        if (System.IO.File.Exists(path))
                        {
                            opsAssembly = Assembly.LoadFrom(path);
                        }
                    }
                    catch
                    {
                        return Microsoft.VisualStudio.VSConstants.E_FAIL;
                    }
                }
                if (opsAssembly == null)
                    return Microsoft.VisualStudio.VSConstants.E_FAIL;
                const string typeQualifiedName = "VAOpsWinNet.Loader";
                var type = opsAssembly.GetType(typeQualifiedName, false);
                if (type == null)
                    return Microsoft.VisualStudio.VSConstants.E_FAIL;
                // Prefers a non-public static overload taking exactly one IntPtr; otherwise the
                // first public static method with that name is taken, since GetMethods without
                // flags lists only public members.
                var method = type.GetMethod("ShowOptionsDialog", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] {typeof(IntPtr)}, null);
                if (method == null)
                {
                    var methods = type.GetMethods();
                    foreach (var aMethod in methods)
                    {
                        if (aMethod.Name == "ShowOptionsDialog" && aMethod.IsStatic)
                        {
                            method = aMethod;
                            break;
                        }
                    }
                }
                if (method != null)
                    return (int)method.Invoke(null, new object[] {arg});
            }
            return Microsoft.VisualStudio.VSConstants.E_FAIL;
        }
    }

    /// <summary>
    /// Vector members pass true for both flags; the X members pass true only in the first flag and
    /// read X, the Y members true only in the second and read Y.
    /// </summary>
    [Export(typeof(MEF.IVaDpiHelper))]
    public class VaDpiHelper : MEF.IVaDpiHelper
    {
        public Vector GetDpi(System.Windows.Media.Visual visual) => DpiHelper.GetDpi(visual, true, true);

        public Vector GetDpiScale(System.Windows.Media.Visual visual) => DpiHelper.GetDpiScale(visual, true, true);

        public double GetDpiScaleX(System.Windows.Media.Visual visual) => DpiHelper.GetDpiScale(visual, true, false).X;

        public double GetDpiScaleY(System.Windows.Media.Visual visual) => DpiHelper.GetDpiScale(visual, false, true).Y;

        public double GetDpiX(System.Windows.Media.Visual visual) => DpiHelper.GetDpi(visual, true, false).X;

        public double GetDpiY(System.Windows.Media.Visual visual) => DpiHelper.GetDpi(visual, false, true).Y;
    }
}

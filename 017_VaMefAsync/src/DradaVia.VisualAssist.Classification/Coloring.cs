/*
 * Decides which editor views hold shader source and switches their buffers' language service to
 * match. On its first call, IsShaderSupportActive reads the settings once. It maps the built-in
 * shader extensions to the HLSL content type and the user's extensions to C/C++, then caches the
 * outcome in static state. When a document view opens, VsTextViewCreated checks the buffer's file
 * extension and attaches one ShaderLanguageSwitcher per view. That switcher sets the buffer's
 * language service, changes it again as settings change, and lets go when the view closes. Static
 * helpers also sort identifiers into shader keywords or semantic names by table lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// The attributes ask the editor to call VsTextViewCreated for views with the "text" content
    /// type and the DOCUMENT role.
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole("DOCUMENT")]
    internal class ShaderContentTypeAssigner : IVsTextViewCreationListener
    {
        /// <summary>
        /// MEF fills this in. VsTextViewCreated returns early while it is null, and ViewContext
        /// hands it to each switcher.
        /// </summary>
        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactory = null;

        /// <summary>
        /// Static, so the first IsShaderSupportActive outcome holds for the process. Once the value
        /// is non-null, the extension list, the settings-derived enable flag and the extension
        /// registrations are not rebuilt.
        /// </summary>
        private static bool? __sm_ValidatedExtensions = null; // tri state

        /// <summary>
        /// Parses the semicolon-separated extension setting into entries that are trimmed,
        /// dot-prefixed and lower-case, so they match a lowercased Path.GetExtension result.
        /// </summary>
        private class ShaderExtensionList : IEnumerable<string>
        {
            private readonly List<string> vExtensions = new List<string>();

            public ShaderExtensionList(string extensions)
            {
                // An exception anywhere leaves the list holding whatever was added before it,
                // possibly nothing.
                try
                {
                    if (!string.IsNullOrEmpty(extensions))
                    {
                        char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

                        // Example: " fx; .HLSL ;;*.usf" yields ".fx" and ".hlsl". The empty piece
                        // is skipped, and "*.usf" is dropped because '*' is an invalid file name
                        // character. Repeated entries are all kept.
                        foreach (string extension in extensions.Split(new char[] { ';' }))
                        {
                            // A failure on one piece skips only that piece, and parsing goes on
                            // with the next.
                            try
                            {
                                string ext = extension.Trim();
                                if (ext.Length > 0 && ext.IndexOfAny(invalidFileNameChars) < 0)
                                {
                                    if (ext[0] != '.')
                                        ext = ext.Insert(0, ".");

                                    vExtensions.Add(ext.ToLower());
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            public bool IsEmpty => vExtensions.Count == 0;

            /// <summary>
            /// Lowercases the query so ".FX" from a path matches ".fx". The query must carry the
            /// leading dot, since every stored entry has one.
            /// </summary>
            public bool ContainsExtension(string ext) => vExtensions.Contains(ext.ToLower());

            public IEnumerator<string> GetEnumerator() => vExtensions.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => vExtensions.GetEnumerator();

            /// <summary>
            /// Rebuilds the setting form with a trailing separator after each entry, e.g.
            /// ".fx;.hlsl;".
            /// </summary>
            public override String ToString()
            {
                var strb = new System.Text.StringBuilder();
                foreach (var s in vExtensions)
                {
                    strb.Append(s);
                    strb.Append(';');
                }

                return strb.ToString();
            }
        }

        /// <summary>
        /// Built-in extensions, written without a dot. IsShaderSupportActive moves each one to the
        /// HLSL content type, and IsRegisteredShaderExtension matches them ignoring case and an
        /// optional leading dot.
        /// </summary>
        internal static readonly string[] ShaderFileExtensions = new string[]
        {
                                "csh", "cginc", "compute", "cshader",
                                "dsh", "dshader", "fx", "fxh", "hlsli",
                                "hsh", "hshader", "hlsl",
                                "gsh", "gshader",
                                "psh", "pshader", "shader", "usf", "ush",
                                "vsh", "vshader"
        };

        /// <summary>
        /// Per-view helper kept in the WPF view's property bag. While enabled, it sets the buffer's
        /// language service ID to _HlslLanguageServiceID; otherwise it sets the ID the buffer had
        /// at creation. It follows settings changes until the view closes.
        /// </summary>
        private class ShaderLanguageSwitcher
        {
            private IWpfTextView _txtView;
            private IVsEditorAdaptersFactoryService _adapterSvc;
            /// <summary>
            /// Captured in the constructor before any switch, so disabling can restore the buffer's
            /// own language service. It stays Guid.Empty if the constructor bails out early.
            /// </summary>
            private readonly Guid _priorLanguageServiceID = Guid.Empty;
            private static readonly Guid _HlslLanguageServiceID = new Guid("{80329450-4B0D-4EC7-A4E4-A57C024888D5}");

            /// <summary>
            /// If the view, adapter, WPF view, settings or buffer is missing, the instance stays
            /// inert: no events are hooked and the language service is left as it was.
            /// </summary>
            public ShaderLanguageSwitcher(IVsTextView view, IVsEditorAdaptersFactoryService adapter)
            {
                if (view != null && adapter != null)
                {
                    var wpfView = adapter.GetWpfTextView(view);
                    if (wpfView != null)
                    {
                        VaSettings settings = VaManagedService.Get()?.Settings;
                        IVsTextLines buffer;
                        if (settings != null && view.GetBuffer(out buffer) == VSConstants.S_OK)
                        {
                            _txtView = wpfView;
                            _adapterSvc = adapter;

                            _txtView.Closed += TextViewClosed;

                            settings.OnSettingsChanged += SettingsChanged;

                            // Read before SetEditorHlsl, so the saved ID is the buffer's original
                            // one and not the one this class sets.
                            buffer.GetLanguageServiceID(out _priorLanguageServiceID);

                            // The first choice looks only at whether VA is enabled, not at
                            // EnableShaderSupport. VsTextViewCreated creates switchers only while
                            // IsShaderSupportEnabled is true, and SettingsChanged later checks
                            // both flags.
                            bool vaEnabled = settings.VaEnabled;

                            // When settings are not attached, the registry value "Enabled"
                            // decides, with VaEnabled passed as the fallback argument.
                            if (!settings.IsAttachedToVA())
                                vaEnabled = settings.GetVaRegistryValue<bool>("Enabled", vaEnabled);

                            SetEditorHlsl(vaEnabled, view);
                        }
                    }
                }
            }

            /// <summary>
            /// Undoes the constructor's wiring: removes the Closed handler and the property-bag
            /// entry, then clears both references. It also unhooks from settings, so the settings
            /// event no longer keeps this instance reachable.
            /// </summary>
            private void TextViewClosed(object sender, EventArgs e)
            {
                if (sender is IWpfTextView txtView)
                {
                    txtView.Closed -= TextViewClosed;
                    txtView.Properties.RemoveProperty(typeof(ShaderLanguageSwitcher));
                }
                _txtView = null;
                _adapterSvc = null;

                VaSettings settings = VaManagedService.Get()?.Settings;
                if(settings != null)
                    settings.OnSettingsChanged -= SettingsChanged;
            }

            /// <summary>
            /// Either sets the fixed ID or restores the saved one. Nothing happens if the view has
            /// no buffer.
            /// </summary>
            private void SetEditorHlsl(bool enableHlsl, IVsTextView view)
            {
                IVsTextLines buffer;
                if (view != null && view.GetBuffer(out buffer) == VSConstants.S_OK)
                {
                    Guid g = enableHlsl ? _HlslLanguageServiceID : _priorLanguageServiceID;
                    buffer.SetLanguageServiceID(ref g);
                }
            }

            /// <summary>
            /// If the view is gone, for example when a change arrives after close, the handler
            /// removes itself from the sender. Otherwise it maps the WPF view back to its
            /// IVsTextView and applies the HLSL ID only while both VaEnabled and
            /// EnableShaderSupport are true. If either is false, the saved ID is restored.
            /// </summary>
            private void SettingsChanged(object sender, EventArgs e)
            {
                if (_txtView == null || _adapterSvc == null || _txtView.IsClosed)
                {
                    if (sender is VaSettings settings)
                        settings.OnSettingsChanged -= SettingsChanged;

                    return;
                }

                IVsTextView view = _adapterSvc.GetViewAdapter(_txtView);

                if (view != null && sender is VaSettings s)
                {
                    SetEditorHlsl(s.VaEnabled && s.EnableShaderSupport, view);
                }
            }
        }

        /// <summary>
        /// Carries the adapter and owner into CreateSwitcher, so that method can serve as the
        /// factory delegate for GetOrCreateSingletonProperty.
        /// </summary>
        private sealed class ViewContext
        {
            public IVsTextView TextViewAdapter;
            public ShaderContentTypeAssigner Owner;
            internal ShaderLanguageSwitcher CreateSwitcher() => new ShaderLanguageSwitcher(TextViewAdapter, Owner.EditorAdaptersFactory);
        }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            var loader = new ViewContext() { TextViewAdapter = textViewAdapter, Owner = this };

            // Buffer and view adapter calls below must run on the UI thread, so any other thread
            // fails here.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(VsTextViewCreated));

            if (textViewAdapter == null || EditorAdaptersFactory == null)
                return;

            // Order matters: IsShaderSupportActive runs first because its first call builds
            // g_ShaderExtensions and sets IsShaderSupportEnabled, which the next conditions read.
            // A false result skips the rest.
            if (IsShaderSupportActive() && IsShaderSupportEnabled && g_ShaderExtensions != null && g_ShaderExtensions.IsEmpty == false)
            {
                if (textViewAdapter.GetBuffer(out var buffer) == VSConstants.S_OK && IsShaderBuffer(buffer))
                {
                    var txtView = EditorAdaptersFactory.GetWpfTextView(textViewAdapter);
                    if (txtView != null)
                    {
                        // The property is keyed by the switcher type, so another notification for
                        // the same view reuses the existing switcher instead of hooking events
                        // twice. The factory runs only when no switcher exists yet.
                        _ = txtView.Properties.GetOrCreateSingletonProperty<ShaderLanguageSwitcher>(loader.CreateSwitcher);
                    }
                }
            }
        }

        /// <summary>
        /// Built by IsShaderSupportActive, and null until that method has found settings.
        /// </summary>
        private static ShaderExtensionList g_ShaderExtensions = null;

        /// <summary>
        /// Seeded from settings.EnableShaderSupport inside IsShaderSupportActive. It gates both
        /// switcher creation and the registration of custom extensions.
        /// </summary>
        internal static bool IsShaderSupportEnabled { get; set; }

        internal static bool IsShaderSupportActive()
        {
            // Nullable boolean 3-state:  null == indeterminate, false == bad, true == valid
            if (__sm_ValidatedExtensions.HasValue == false)
            {
                try
                {
                    // Set to false before any work, so an exception or a missing service leaves
                    // the cached result false rather than undecided. Only reaching the end with
                    // both registry services present yields true.
                    __sm_ValidatedExtensions = false; // pessimism

                    VaSettings settings = VaManagedService.Get()?.Settings;
                    if (settings != null)
                    {
                        g_ShaderExtensions = new ShaderExtensionList(settings.ShaderExtensions);
                        IsShaderSupportEnabled = settings.EnableShaderSupport;

                        if (VaExportProvider.TryGetService<IContentTypeRegistryService>(out var contentTypes) && VaExportProvider.TryGetService<IFileExtensionRegistryService>(out var fileExtensions))
                        {
                            // If no content type named "HLSL" exists, the built-in pass is
                            // skipped, but custom extensions are still handled below.
                            IContentType hlslContentType = contentTypes.GetContentType("HLSL");
                            if (hlslContentType != null)
                            {
                                // Register default shader extensions with HLSL
                                foreach (var ext in ShaderFileExtensions)
                                {
                                    try
                                    {
                                        IContentType extctype = fileExtensions.GetContentTypeForExtension(ext);
                                        // Extensions already on HLSL are left alone, and those
                                        // reported as "UNDEFINED" are not added. So only
                                        // extensions already mapped to another content type are
                                        // moved. Example: "fx" mapped elsewhere is removed and
                                        // re-added under HLSL. The removal has its own catch, so
                                        // the add is still attempted if removal throws.
                                        if (extctype != hlslContentType && extctype.TypeName != "UNDEFINED")
                                        {
                                            try { fileExtensions.RemoveFileExtension(ext); } catch { }
                                            fileExtensions.AddFileExtension(ext, hlslContentType);
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // Runs only when shader support is enabled and the user list is
                            // non-empty. Each custom extension, in its dot-prefixed form, is
                            // remapped to C/C++ unless it is already there. Removal is tried first
                            // and its failure ignored; a failed add skips just that extension.
                            if (IsShaderSupportEnabled && !g_ShaderExtensions.IsEmpty)
                            {
                                // Register custom shader extensions with CPP and pull them out of HLSL, if necessary
                                IContentType cppContentType = contentTypes.GetContentType("C/C++");
                                if (cppContentType != null)
                                {
                                    foreach (var ext in g_ShaderExtensions)
                                    {
                                        try
                                        {
                                            if (fileExtensions.GetContentTypeForExtension(ext) == cppContentType)
                                                continue;

                                            try
                                            {
                                                fileExtensions.RemoveFileExtension(ext);
                                            }
                                            catch { }

                                            fileExtensions.AddFileExtension(ext, cppContentType);
                                        }
                                        catch { }
                                    }
                                }
                            }

                            __sm_ValidatedExtensions = true;
                        }
                    }
                }
                catch { }
            }

            if (__sm_ValidatedExtensions.HasValue == false)
                __sm_ValidatedExtensions = false;

            // The value is non-null at this point, so reading Value does not throw. Every later
            // call returns this cached result without touching settings.
            return __sm_ValidatedExtensions.Value;
        }

        /// <summary>
        /// Called only from IsShaderExtension, and only when IsLegacyExtensionMatchEnabled is true.
        /// The offset d skips one leading dot, and a length of Int32.MaxValue makes Compare use the
        /// whole rest of both strings. So ".HLSL" matches "hlsl", but ".hlslx" matches nothing.
        /// </summary>
        private static bool IsRegisteredShaderExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext))
                return false;

            int d = 0;
            if (ext[0] == '.')
                d = 1;

            for (int i = 0; i < ShaderFileExtensions.Length; i++)
            {
                // ignoring case is important
                if (string.Compare(ext, d, ShaderFileExtensions[i], 0, Int32.MaxValue, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the normalized user list first, which needs g_ShaderExtensions to have been built
        /// by IsShaderSupportActive. Example: ".Shader" counts only if the user listed "shader".
        /// </summary>
        internal static bool IsShaderExtension(string ext)
        {
            if (g_ShaderExtensions.ContainsExtension(ext))
                return true;

            if (IsLegacyExtensionMatchEnabled && IsRegisteredShaderExtension(ext) == true)
                return true;

            return false;
        }

        internal static bool IsShaderFilePath(string filePath)
        {
            // IsShaderSupportActive runs first, so the extension list exists before
            // IsShaderExtension reads it. A false result skips the extension test.
            return IsShaderSupportActive() && IsShaderExtension(System.IO.Path.GetExtension(filePath));
        }

        /// <summary>
        /// Takes the file name from IPersistFileFormat.GetCurFile. A buffer that lacks that
        /// interface, or has no current file, is not a shader buffer. Example: "lit.HLSLI" gives
        /// ".HLSLI", tested against the user list.
        /// </summary>
        internal static bool IsShaderBuffer(IVsTextBuffer buffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsConsideredAsShaderFile");
            if (buffer is IPersistFileFormat file && IsShaderSupportActive())
            {
                if (file.GetCurFile(out var pszFilename, out _) == VSConstants.S_OK)
                {
                    return IsShaderExtension(Path.GetExtension(pszFilename));
                }
            }
            return false;
        }

        #region Fields

        /// <summary>
        /// Fixed values. Because IsLegacyExtensionMatchEnabled is false, IsShaderExtension consults
        /// only the user-configured list.
        /// </summary>
        public static bool IsFileExtensionRegistrationEnabled => true;

        public static bool IsShaderClassificationEnabled => true;

        public static bool IsLegacyExtensionMatchEnabled => false;

        /// <summary>
        /// Twenty-six slots, A to Z, indexed by the lowercased first letter minus 'a'; null marks
        /// letters with no entries. The sets use the default case-sensitive comparer, which is why
        /// "Pass" and "pass" are both listed. Words go under their lowercase letter, e.g. "Buffer"
        /// under B.
        /// </summary>
        private static readonly HashSet<String>[] _KeyWords = new HashSet<String>[]
        {
                        new HashSet<String>(new String[]{
                            /*A*/ "AppendStructuredBuffer"
                        }),
                        new HashSet<String>(new String[]{
                            /*B*/ "BlendState", "bool", "bool1", "bool2", "bool3", "bool4", "bool1x1", "bool1x2", "bool1x3", "bool1x4", "bool2x1", "bool2x2", "bool2x3", "bool2x4", "bool3x1", "bool3x2", "bool3x3", "bool3x4", "bool4x1", "bool4x2", "bool4x3", "bool4x4", "Buffer", "ByteAddressBuffer", "break",
                        }),
                        new HashSet<String>(new String[]{
                            /*C*/ "case", "cbuffer", "centroid", "class", "column_major", "compile", "const", "ConsumeStructuredBuffer", "continue",
                        }),
                        new HashSet<String>(new String[]{
                            /*D*/ "default", "DepthStencilState", "discard", "do", "double", "double1", "double2", "double3", "double4", "double1x1", "double1x2", "double1x3", "double1x4", "double2x1", "double2x2", "double2x3", "double2x4", "double3x1", "double3x2", "double3x3", "double3x4", "double4x1", "double4x2", "double4x3", "double4x4",
                        }),
                        new HashSet<String>(new String[]{
                            /*E*/ "else", "export", "extern"
                        }),
                        new HashSet<String>(new String[]{
                            /*F*/ "fixed", "fixed1", "fixed2", "fixed3", "fixed4", "fixed1x1", "fixed1x2", "fixed1x3", "fixed1x4", "fixed2x1", "fixed2x2", "fixed2x3", "fixed2x4", "fixed3x1", "fixed3x2", "fixed3x3", "fixed3x4", "fixed4x1", "fixed4x2", "fixed4x3", "fixed4x4", "float", "float1", "float2", "float3", "float4", "float1x1", "float1x2", "float1x3", "float1x4", "float2x1", "float2x2", "float2x3", "float2x4", "float3x1", "float3x2", "float3x3", "float3x4", "float4x1", "float4x2", "float4x3", "float4x4", "for"
                        }),
                        new HashSet<String>(new String[]{
                            /*G*/ "globallycoherent", "groupshared"
                        }),
                        new HashSet<String>(new String[]{
                            /*H*/ "half", "half1", "half2", "half3", "half4", "half1x1", "half1x2", "half1x3", "half1x4", "half2x1", "half2x2", "half2x3", "half2x4", "half3x1", "half3x2", "half3x3", "half3x4", "half4x1", "half4x2", "half4x3", "half4x4"
                        }),
                        new HashSet<String>(new String[]{
                            /*I*/ "if", "in", "inline", "inout", "InputPatch", "int", "int1", "int2", "int3", "int4", "int1x1", "int1x2", "int1x3", "int1x4", "int2x1", "int2x2", "int2x3", "int2x4", "int3x1", "int3x2", "int3x3", "int3x4", "int4x1", "int4x2", "int4x3", "int4x4", "interface",
                        }),
                        /*J*/ null,
                        /*K*/ null,
                        new HashSet<String>(new String[]{
                            /*L*/ "lineadj", "linear", "LineStream",
                        }),
                        new HashSet<String>(new String[]{
                            /*M*/ "Matrix", "matrix", "min10float", "min10float1", "min10float2", "min10float3", "min10float4", "min10float1x1", "min10float1x2", "min10float1x3", "min10float1x4", "min10float2x1", "min10float2x2", "min10float2x3", "min10float2x4", "min10float3x1", "min10float3x2", "min10float3x3", "min10float3x4", "min10float4x1", "min10float4x2", "min10float4x3", "min10float4x4", "min12int", "min12int1", "min12int2", "min12int3", "min12int4", "min12int1x1", "min12int1x2", "min12int1x3", "min12int1x4", "min12int2x1", "min12int2x2", "min12int2x3", "min12int2x4", "min12int3x1", "min12int3x2", "min12int3x3", "min12int3x4", "min12int4x1", "min12int4x2", "min12int4x3", "min12int4x4", "min16float", "min16float1", "min16float2", "min16float3", "min16float4", "min16float1x1", "min16float1x2", "min16float1x3", "min16float1x4", "min16float2x1", "min16float2x2", "min16float2x3", "min16float2x4", "min16float3x1", "min16float3x2", "min16float3x3", "min16float3x4", "min16float4x1", "min16float4x2", "min16float4x3", "min16float4x4", "min16int", "min16int1", "min16int2", "min16int3", "min16int4", "min16int1x1", "min16int1x2", "min16int1x3", "min16int1x4", "min16int2x1", "min16int2x2", "min16int2x3", "min16int2x4", "min16int3x1", "min16int3x2", "min16int3x3", "min16int3x4", "min16int4x1", "min16int4x2", "min16int4x3", "min16int4x4", "min16uint", "min16uint1", "min16uint2", "min16uint3", "min16uint4", "min16uint1x1", "min16uint1x2", "min16uint1x3", "min16uint1x4", "min16uint2x1", "min16uint2x2", "min16uint2x3", "min16uint2x4", "min16uint3x1", "min16uint3x2", "min16uint3x3", "min16uint3x4", "min16uint4x1", "min16uint4x2", "min16uint4x3", "min16uint4x4",
                        }),
                        new HashSet<String>(new String[]{
                            /*N*/ "namespace", "nointerpolation", "noperspective",
                        }),
                        new HashSet<String>(new String[]{
                            /*O*/ "out", "OutputPatch",
                        }),
                        new HashSet<String>(new String[]{
                            /*P*/ "packoffset", "pass", "Pass", "point", "PointStream", "precise",
                        }),
                        /*Q*/ null,
                        new HashSet<String>(new String[]{
                            /*R*/ "RasterizerOrderedBuffer", "RasterizerOrderedByteAddressBuffer", "RasterizerOrderedStructuredBuffer", "RasterizerOrderedTexture1D", "RasterizerOrderedTexture1DArray", "RasterizerOrderedTexture2D", "RasterizerOrderedTexture2DArray", "RasterizerOrderedTexture3D", "RasterizerState", "register", "return", "row_major", "RWBuffer", "RWByteAddressBuffer", "RWStructuredBuffer", "RWTexture1D", "RWTexture1DArray", "RWTexture2D", "RWTexture2DArray", "RWTexture3D",
                        }),
                        new HashSet<String>(new String[]{
                            /*S*/ "sampler", "sampler1D", "sampler2D", "sampler3D", "samplerCUBE", "SamplerComparisonState", "SamplerState", "sampler_state", "shared", "snorm", "static", "string", "struct", "StructuredBuffer", "switch",
                        }),
                        new HashSet<String>(new String[]{
                            /*T*/ "tbuffer", "technique", "Technique", "technique10", "technique11", "texture2D", "textureCUBE", "Texture1D", "Texture1DArray", "Texture2D", "Texture2DArray", "Texture2DMS", "Texture2DMSArray", "Texture3D", "TextureCube", "TextureCubeArray", "triangle", "triangleadj", "TriangleStream", "typedef",
                        }),
                        new HashSet<String>(new String[]{
                            /*U*/ "uniform", "unorm", "unsigned", "uint", "dword", "uint1", "uint2", "uint3", "uint4", "uint1x1", "uint1x2", "uint1x3", "uint1x4", "uint2x1", "uint2x2", "uint2x3", "uint2x4", "uint3x1", "uint3x2", "uint3x3", "uint3x4", "uint4x1", "uint4x2", "uint4x3", "uint4x4",
                        }),
                        new HashSet<String>(new String[]{
                            /*V*/ "vector", "volatile", "void",
                        }),
                        /*W*/ null,
                        /*X*/ null,
                        /*Y*/ null,
                        /*Z*/ null
        };
        /// <summary>
        /// -1 means not yet computed. The first IsShaderKeyword call fills it with the length of
        /// the longest keyword across all non-null sets.
        /// </summary>
        private static int MaxKeywordLength = -1;

        /// <summary>
        /// Case-sensitive prefixes checked by IsSemanticName. Any symbol beginning with one of them
        /// counts.
        /// </summary>
        private static readonly string[] ShouldBlueItems =
        {
                        "SV_",
                        "GL_",
                        "COL",
                        "POS",
                        "PSIZ",
                        "NORM",
                        "TEX",
                        "FOG",
                        "TANG",
                        "BINORM",
                        "BLEND",
                        "DEPTH",
                        "DIFFUS",
                        "SAMPL",
                        "SPECUL",
                        "TARGET",
                        "VFACE",
                        "HFACE",
                        "VPOS",
                        "HPOS"
        };

        #endregion

        #region Methods

        /// <summary>
        /// One-character texts and texts longer than the longest keyword are rejected before any
        /// set lookup. Example: "float4" gives 'f' - 'a' = 5, and the F set contains it, so the
        /// result is true. "Float4" lands in the same slot but misses because the set is
        /// case-sensitive. "_x" fails the letter range check.
        /// </summary>
        static internal bool IsShaderKeyword(string text)
        {
            if (MaxKeywordLength == -1)
            {
                foreach (var hs in _KeyWords)
                {
                    if (hs == null)
                        continue;

                    foreach (var master in hs)
                    {
                        if (master.Length > MaxKeywordLength)
                            MaxKeywordLength = master.Length;
                    }
                }
            }

            if (text != null && text.Length > 1 && text.Length <= MaxKeywordLength)
            {
                char ch = Char.ToLower(text[0]);
                if (ch >= 'a' && ch <= 'z')
                {
                    var key = _KeyWords[ch - 'a'];
                    if (key == null)
                        return false;

                    return key.Contains(text);
                }
            }
            return false;
        }

        /// <summary>
        /// Example: "SV_Position" matches "SV_", and "TEXCOORD0" matches "TEX". "position" fails
        /// the uppercase test, and "Position" fails because matching "POS" is case-sensitive.
        /// "COLUMN" returns true through "COL".
        /// </summary>
        static public bool IsSemanticName(string symbol)
        {
            if (string.IsNullOrEmpty(symbol) || !Char.IsUpper(symbol[0]))   // All of the special symbols begin with upper case characters; case matters
                return false;
            
            foreach (string s in ShouldBlueItems)
            {
                if (symbol.StartsWith(s))
                    return true;    // Found a match
            }

            return false;
        }

        #endregion

    }
}

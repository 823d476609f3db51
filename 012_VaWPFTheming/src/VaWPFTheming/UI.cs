/*
 * Works out one background color for a WPF element and uses it, with DPI and enabled state, to ask
 * the Microsoft.VisualStudio.Imaging library for an image through reflection. ColorUtils reads an
 * element's Background brush and reduces it to a single color: exactly for solid brushes, by a
 * weighted average of the stops for gradients, and by a one-pixel render for any other brush. It
 * can also blend translucent layers up the element tree. MonikerImage collects the catalog GUID,
 * image id, size, DPI, background and enabled state through chained setters, and GetImageSource
 * copies them into reflected moniker and attribute objects before calling the library's GetImage.
 * DpiHelper supplies the DPI, trying the framework's per-visual DPI first, then the presentation
 * source's device transform, then the screen's GDI device caps. Reflection lookups are cached in
 * static fields, so the imaging assembly has to be loaded in the app domain before the types are
 * first resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;
using DrawingFont = System.Drawing.Font;
using ColorTranslator = System.Drawing.ColorTranslator;
using Hwnd = System.IntPtr;

namespace VaWPFTheming
{
    /// <summary>
    /// Stateless helpers. The color-lookup methods report success through their bool result and
    /// swallow exceptions; on failure the out color is default, or Black when the tree walk finds
    /// nothing.
    /// </summary>
    internal class ColorUtils
    {
        /// <summary>
        /// Composes the visible background. The element's own color and each non-transparent
        /// ancestor color are stacked until an opaque one is found. They are then popped from the
        /// farthest ancestor inward, so nearer layers are blended over it. Returns true only when
        /// that base layer is opaque; a chain of only translucent colors still yields the blended
        /// color but reports false.
        /// </summary>
        public static bool GetBackgroundColorEx(DependencyObject obj, out MediaColor mediaColor)
        {
            // Linear interpolation for one channel; e.g. bottom 0.2, top 1.0 and opacity 0.5 give
            // 0.2 + 0.8 × 0.5 = 0.6.
            float mix(float bottom, float top, float top_opacity)
            {
                return bottom + (top - bottom) * top_opacity;
            }

            try
            {
                Stack<MediaColor> stack = null;

                // Passing false keeps GetBackgroundColor from calling back into this method.
                if (GetBackgroundColor(obj, false, out var col))
                {
                    // An opaque background on the element itself hides everything beneath it, so
                    // no walk up the tree is needed.
                    if (col.A == 255)
                    {
                        mediaColor = col;
                        return true;
                    }
                    else if (col.A != 0)
                    {
                        stack = new Stack<MediaColor>();
                        stack.Push(col);
                    }
                }

                // A missing or fully transparent background on the element still walks the
                // ancestors, starting from an empty stack.
                if (stack == null)
                    stack = new Stack<MediaColor>();

                {
                    // VisualTreeHelper.GetParent throws for an object that is not a Visual or
                    // Visual3D; the catch below turns that into a false result.
                    DependencyObject parent = VisualTreeHelper.GetParent(obj);
                    while (parent != null)
                    {
                        // Ancestors whose background cannot be read are skipped; they do not end
                        // the walk.
                        if (GetBackgroundColor(parent, false, out var col2))
                        {
                            if (col2.A != 0)
                                stack.Push(col2);
                            // An opaque ancestor is the bottom layer. Nothing above it in the tree
                            // is read, because it would be covered.
                            if (col2.A == 255)
                                break;
                        }

                        // Falls back to the logical parent when there is no visual parent, so the
                        // walk can continue where the visual chain ends but a logical parent
                        // exists.
                        parent
                            = VisualTreeHelper.GetParent(parent)
                            ?? LogicalTreeHelper.GetParent(parent);
                    }
                }

                // Nothing non-transparent was found anywhere up the chain.
                if (stack.Count == 0)
                {
                    mediaColor = Colors.Black;
                    return false;
                }

                // The last color pushed is the farthest layer, and it becomes the base.
                mediaColor = stack.Pop();

                // Validity depends only on the base. Blending never changes its alpha, because
                // only the ScR, ScG and ScB channels are mixed.
                var isValid = mediaColor.A == 255;

                while (stack.Count > 0)
                {
                    var col3 = stack.Pop();
                    if (col3.A != 0)
                    {
                        // Blending happens in linear scRGB channels, using each upper layer's own
                        // alpha as its opacity; e.g. 50% black laid over a white base gives ScR
                        // 0.5.
                        mediaColor.ScR = mix(mediaColor.ScR, col3.ScR, col3.ScA);
                        mediaColor.ScG = mix(mediaColor.ScG, col3.ScG, col3.ScA);
                        mediaColor.ScB = mix(mediaColor.ScB, col3.ScB, col3.ScA);
                    }
                }

                return isValid;
            }
            catch { }

            mediaColor = default;
            return false;
        }

        /// <summary>
        /// Packs the channels into the Win32 0x00BBGGRR layout; e.g. r 0x12, g 0x34, b 0x56 gives
        /// 0x00563412. There is no alpha byte.
        /// </summary>
        public static uint Win32ColorFromRGB(Byte r, Byte g, Byte b)
        {
            return (uint)r | ((uint)g << 8) | ((uint)b << 16);
        }

        /// <summary>
        /// Alpha is ignored, so a translucent color is passed on as if it were opaque.
        /// </summary>
        public static uint Win32ColorFromColor(MediaColor color)
        {
            return
                ColorUtils.Win32ColorFromRGB(
                    (Byte)color.R,
                    (Byte)color.G,
                    (Byte)color.B
                );
        }

        public static uint Win32ColorFromColor(DrawingColor color)
        {
            // ColorTranslator.ToWin32 gives the same 0x00BBGGRR packing and discards alpha.
            return (uint)ColorTranslator.ToWin32(color);
        }

        /// <summary>
        /// Rasterizes the brush into a single pixel, so the renderer does the area averaging. Width
        /// and height are the logical size the brush is laid out at before it is scaled down to one
        /// unit. Returns true with Transparent when the pixel ends up fully transparent.
        /// </summary>
        public static bool GetBrushColorAverageFromRender(Brush br, double width, double height, out MediaColor color)
        {
            // Keeps the unpremultiply results below within the range of a byte.
            Byte clamp(int value)
            {
                if (value < 0)
                    return 0;
                if (value > 255)
                    return 255;
                return (Byte)value;
            }

            try
            {
                // A zero size would make the 1/width or 1/height scale infinite.
                if (br == null || width == 0 || height == 0)
                {
                    color = default;
                    return false;
                }

                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    // Somehow dr.draw/dr.drawRectangle always seems to
                    // vary in color depending on its size probably due
                    // to some scaling or approximation done internally.
                    // To account for this I scale it to something big so
                    // I don't have accuracy issues while rendering.
                    context.PushTransform(new ScaleTransform(1d / width, 1d / height, 0, 0));
                    // The rectangle is drawn at full size, and the pushed transform shrinks it to
                    // a 1×1 unit that exactly covers the target's single pixel.
                    context.DrawRectangle(br, null, new Rect(0, 0, width, height));
                }

                // At 96 DPI one logical unit equals one pixel. Pbgra32 stores the bytes as blue,
                // green, red, alpha, with each color channel premultiplied by alpha.
                var bitmap = new RenderTargetBitmap(1, 1, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var pix = new byte[4];
                // A stride of 4 bytes is one row holding one 32-bit pixel.
                bitmap.CopyPixels(pix, 4, 0);

                if (pix[3] == 0)
                {
                    color = Colors.Transparent;
                }
                else
                {
                    // Undoes the premultiplication; e.g. blue 64 with alpha 128 becomes 64 × 255 /
                    // 128 = 127 in integer division. Fully opaque pixels need no division.
                    if (pix[3] != 255)
                    {
                        pix[0] = clamp(pix[0] * 255 / pix[3]);
                        pix[1] = clamp(pix[1] * 255 / pix[3]);
                        pix[2] = clamp(pix[2] * 255 / pix[3]);
                    }

                    // The bytes are read in reverse order here: index 2 is red and index 0 is
                    // blue.
                    color
                        = MediaColor.FromArgb(
                            a: pix[3],
                            r: pix[2],
                            g: pix[1],
                            b: pix[0]
                          );
                }

                return true;
            }
            catch { }

            color = default;
            return false;
        }

        /// <summary>
        /// Reduces any brush to one representative color. A solid brush gives its color exactly, a
        /// gradient gives a weighted average of its stops, and any other brush type is rendered at
        /// 16×16. Brush.Opacity is not applied on the solid and gradient paths.
        /// </summary>
        public static bool GetBrushColorAverage(Brush br, out MediaColor color)
        {
            try
            {
                if (br != null)
                {
                    if (br is SolidColorBrush transBr)
                    {
                        color = transBr.Color;
                        return true;
                    }
                    else if (br is GradientBrush gradBr)
                    {
                        // One stop means a uniform color. This check also keeps the loop below
                        // from reading a second stop at index 1 that would not exist.
                        if (gradBr.GradientStops.Count == 1)
                        {
                            color = gradBr.GradientStops[0].Color;
                            return true;
                        }

                        // Each stop is weighted by the span between its neighbours' offsets. The
                        // first stop uses the second stop's offset, and the last uses one minus
                        // the offset before it. E.g. stops at 0, 0.5 and 1 get weights 0.5, 1 and
                        // 0.5, which sum to 2.
                        float r = default, g = default, b = default, a = default, wSum = default;
                        for (int i = 0; i < gradBr.GradientStops.Count; i++)
                        {
                            var gs = gradBr.GradientStops[i];

                            float weight = 0;
                            if (i == 0)
                            {
                                weight = (float)gradBr.GradientStops[1].Offset;
                            }
                            else if (i + 1 == gradBr.GradientStops.Count)
                            {
                                weight = (float)(1d - gradBr.GradientStops[i - 1].Offset);
                            }
                            else
                            {
                                weight = (float)(gradBr.GradientStops[i + 1].Offset - gradBr.GradientStops[i - 1].Offset);
                            }

                            // The sums run in linear scRGB, so the average is taken in linear
                            // light rather than on byte values; alpha is averaged the same way.
                            r += gs.Color.ScR * weight;
                            g += gs.Color.ScG * weight;
                            b += gs.Color.ScB * weight;
                            a += gs.Color.ScA * weight;
                            wSum += weight;
                        }

                        // Dividing by the weight sum normalises the average, and Max/Min keep each
                        // channel between 0 and 1.
                        r = Math.Max(0, Math.Min(1, r / wSum));
                        g = Math.Max(0, Math.Min(1, g / wSum));
                        b = Math.Max(0, Math.Min(1, b / wSum));
                        a = Math.Max(0, Math.Min(1, a / wSum));

                        color = MediaColor.FromScRgb(a, r, g, b);

                        return true;
                    }
                    else
                    {
                        // Any other brush type, such as an ImageBrush, takes this path; 16×16 is
                        // the logical size it is drawn at before being shrunk to one pixel.
                        return GetBrushColorAverageFromRender(br, 16, 16, out color);
                    }
                }
            }
            catch { }

            color = default;
            return false;
        }

        /// <summary>
        /// With findBest, the composed background comes from the ancestor blend. Without it, only
        /// the element's own Background brush is read, and a null brush gives false.
        /// </summary>
        public static bool GetBackgroundColor(
            DependencyObject obj, bool findBest, out MediaColor mediaColor
        )
        {
            if (findBest)
            {
                return GetBackgroundColorEx(obj, out mediaColor);
            }

            try
            {
                Brush br = null;

                // Border, Panel, Control and TextBlock each declare their own Background property,
                // so they are read without reflection.
                if (obj is Border border)
                {
                    br = border.Background;
                }
                else if (obj is Panel panel)
                {
                    br = panel.Background;
                }
                else if (obj is Control control)
                {
                    br = control.Background;
                }
                else if (obj is TextBlock textBlock)
                {
                    br = textBlock.Background;
                }
                else
                {
                    // Other types are probed by reflection for a public property named Background.
                    // A missing property, or a value that is not a Brush, leaves br null.
                    br = obj.GetType().GetProperty("Background")?.GetValue(obj, null) as Brush;
                }

                if (br != null)
                {
                    return GetBrushColorAverage(br, out mediaColor);
                }
            }
            catch { }

            mediaColor = default;
            return false;
        }
    }

    /// <summary>
    /// Describes one catalog image request. Each setter returns the same instance so calls can be
    /// chained, and GetImageSource turns the current state into an image.
    /// </summary>
    public class MonikerImage
    {
        #region Properties
        /// <summary>
        /// Catalog GUIDs applied by SetVaImageMoniker and SetKnownImageMoniker respectively.
        /// </summary>
        public static readonly Guid VaImageCatalogGuid = new Guid("0F7606F3-8EAD-42ED-8D5A-EDF90834B50E");
        public static readonly Guid KnownImageCatalogGuid = new Guid("{ae27a6b0-e345-4288-96df-5eaf394ee369}");

        public Guid CatalogGuid { get; set; }
        public Int32 ImageId { get; set; }

        /// <summary>
        /// The logical size defaults to 16×16 and is passed as the attributes' LogicalWidth and
        /// LogicalHeight.
        /// </summary>
        public Int32 LogicalWidth { get; set; } = 16;
        public Int32 LogicalHeight { get; set; } = 16;

        /// <summary>
        /// When false, the grayscale flag is added to the request.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public Int32 Dpi { get; set; } = 96;
        /// <summary>
        /// Background color in 0x00BBGGRR form. Null leaves the background flag off, so no
        /// background color is sent.
        /// </summary>
        public UInt32? Background { get; set; } = null;
        #endregion

        public MonikerImage()
        {
        }

        public MonikerImage(Guid guid, int id)
        {
            this.CatalogGuid = guid;
            this.ImageId = id;
        }

        public MonikerImage SetDpi(Visual visual)
        {
            // Only the vertical DPI is kept, truncated to an integer; e.g. a scale of 1.25 stores
            // 120.
            if (visual != null)
                Dpi = (Int32)DpiHelper.GetDpi(visual).Y;
            else
                Dpi = 96;
            return this;
        }

        public MonikerImage SetVaImageMoniker(int image)
        {
            CatalogGuid = VaImageCatalogGuid;
            ImageId = image;
            return this;
        }

        public MonikerImage SetKnownImageMoniker(int image)
        {
            CatalogGuid = KnownImageCatalogGuid;
            ImageId = image;
            return this;
        }

        /// <summary>
        /// Captures the enabled state, DPI and background of the visual that hosts the image. A
        /// visual that is not a UIElement takes IsEnabled from the ancestor returned by
        /// GetParentOfType, or true when none is returned.
        /// </summary>
        public MonikerImage SetVisualVariables(Visual visual, bool findBestBgSource = true)
        {
            if (visual is UIElement uiElement)
                IsEnabled = uiElement.IsEnabled;
            else
            {
                var parent = visual.GetParentOfType<UIElement>(Int32.MaxValue, true);
                IsEnabled = parent?.IsEnabled ?? true;
            }

            // findBestBgSource chooses the ancestor-blended background instead of only the
            // visual's own brush.
            return this.SetDpi(visual).SetBackground(visual, findBestBgSource);
        }

        /// <summary>
        /// When the brush yields no color, any earlier Background is left unchanged, unlike the
        /// Visual overload, which clears it.
        /// </summary>
        public MonikerImage SetBackground(Brush br)
        {
            if (ColorUtils.GetBrushColorAverage(br, out var color))
                return SetBackground(color);
            return this;
        }

        public MonikerImage SetBackground(Visual visual, bool findBest = true)
        {
            // A failed lookup resets Background to null, so a color from an earlier call is not
            // carried over.
            if (visual != null && ColorUtils.GetBackgroundColor(visual, findBest, out var color))
                SetBackground(color);
            else
                Background = null;
            return this;
        }

        public MonikerImage SetBackground(UInt32 rgb)
        {
            Background = rgb;
            return this;
        }

        /// <summary>
        /// Alpha is dropped in the conversion, so only the RGB channels reach the request.
        /// </summary>
        public MonikerImage SetBackground(MediaColor color)
        {
            return SetBackground(ColorUtils.Win32ColorFromColor(color));
        }

        public MonikerImage SetBackground(DrawingColor color)
        {
            return SetBackground(ColorUtils.Win32ColorFromColor(color));
        }

        /// <summary>
        /// Returns ImageMoniker object reflected for current VsImages assembly.
        /// <para/>
        /// Returns null when the imaging assembly is not supported.
        /// </summary>
        private ImagingReflection.ImageMoniker GetImageMoniker()
        {
            if (!ImagingReflection.IsSupported)
                return null;

            return new ImagingReflection.ImageMoniker()
            {
                Guid = CatalogGuid,
                Id = ImageId
            };
        }

        /// <summary>
        /// Returns ImageAttributes object reflected for current VsImages assembly, with current properties set.
        /// <para/>
        /// Returns null when the imaging assembly is not supported.
        /// </summary>
        private ImagingReflection.ImageAttributes GetImageAttributes()
        {
            if (!ImagingReflection.IsSupported)
                return null;

            // The attributes always carry size, type, DPI and Bgra32 format, the four bits that
            // make up IAF_RequiredFlags. StructSize is the marshalled size of the reflected
            // attributes type.
            var imageAttributes = new ImagingReflection.ImageAttributes()
            {
                Dpi = Dpi,
                Format = (uint)ImagingReflection.ImageAttributesFormat.Bgra32,
                ImageType = (uint)ImagingReflection.ImageType.Normal,
                LogicalHeight = LogicalHeight,
                LogicalWidth = LogicalWidth,
                StructSize = Marshal.SizeOf(ImagingReflection.CommonTypes.Attributes),
                Flags = (uint)(
                    ImageAttributesFlags.IAF_Size
                    | ImageAttributesFlags.IAF_Type
                    | ImageAttributesFlags.IAF_Dpi
                    | ImageAttributesFlags.IAF_Format
                )
            };

            if (Background.HasValue)
            {
                imageAttributes.Background = Background.Value;
                // IAF_Background is the sign bit of the int-based enum, so converting it to uint
                // needs unchecked.
                imageAttributes.Flags |= unchecked((uint)(ImageAttributesFlags.IAF_Background));
            }

            // A disabled element gets a grayscale image.
            if (!IsEnabled)
                imageAttributes.Flags |= (uint)ImageAttributesFlags.IAF_Grayscale;

            return imageAttributes;
        }

        /// <summary>
        /// Returns ImageSource when no errors encountered, otherwise null.
        /// </summary>
        public ImageSource GetImageSource()
        {
            try
            {
                // Both builders return null when the library is unsupported; the check below keeps
                // that null pair from being used.
                var attribs = GetImageAttributes();
                var moniker = GetImageMoniker();

                if (ImagingReflection.IsSupported)
                    return ImagingReflection.ImageLibrary.GetImage(moniker, attribs) as ImageSource;
            }
            catch { }
            return null;
        }

        #region ImagingReflection
        // ref: https://docs.microsoft.com/en-us/windows/win32/api/imageservices/ne-imageservices-_image_attributes_flags
        [Flags]
        enum ImageAttributesFlags : int
        {
            IAF_Background = unchecked((int)0x80000000),
            IAF_OptionalFlags = unchecked((int)0xF0000000),
            IAF_Size = 0x00000001,
            IAF_Type = 0x00000002,
            IAF_Format = 0x00000004,
            IAF_Dpi = 0x00000008,
            IAF_RequiredFlags = IAF_Size | IAF_Type | IAF_Format | IAF_Dpi,
            IAF_HighContrast = 0x10000000,
            IAF_GrayscaleBiasColor = 0x20000000,
            IAF_Grayscale = 0x40000000,
        };

        /// <summary>
        /// Mirrors the imaging library's interop types without a compile-time reference. Types and
        /// members are found by name in the loaded assembly and cached in statics, and plain mirror
        /// classes are copied into real instances on demand.
        /// </summary>
        class ImagingReflection
        {
            internal enum ImageAttributesFormat : uint
            {
                Bgra32 = 3
            }

            internal enum ImageType : uint
            {
                Normal = 1
            }

            private static System.Reflection.Assembly _imaging = null;
            /// <summary>
            /// Scans the assemblies already loaded into the app domain by simple name; nothing is
            /// loaded here. A hit is cached but a miss is not, so the scan repeats on each access
            /// until the assembly appears.
            /// </summary>
            internal static System.Reflection.Assembly ImagingAssembly
            {
                get
                {
                    if (_imaging != null)
                        return _imaging;

                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        if (String.Equals("Microsoft.VisualStudio.Imaging", assembly.GetName().Name))
                        {
                            _imaging = assembly;
                            break;
                        }

                    return _imaging;
                }
            }

            internal static bool IsSupported
            {
                get
                {
                    // Both checks must pass, because ImageLibrary resolves its members on the
                    // types that CommonTypes finds.
                    return CommonTypes.IsSupported
                        && ImageLibrary.IsSupported;
                }
            }

            internal class CommonTypes
            {
                private static bool _initialised = false;
                private static Type _moniker;
                private static Type _attributes;
                private static Type _library;

                public static Type Moniker
                {
                    get
                    {
                        if (!Init())
                            return null;
                        return _moniker;
                    }
                }
                public static Type Attributes
                {
                    get
                    {
                        if (!Init())
                            return null;
                        return _attributes;
                    }
                }
                public static Type Library
                {
                    get
                    {
                        if (!Init())
                            return null;
                        return _library;
                    }
                }

                public static bool IsSupported
                {
                    get { return Init(); }
                }

                /// <summary>
                /// _initialised is set before the lookups, so resolution runs only once. If the
                /// assembly was not loaded at that first call, the types stay null and IsSupported
                /// stays false for as long as these statics live.
                /// </summary>
                private static bool Init()
                {
                    if (!_initialised)
                    {
                        _initialised = true;

                        // Null-conditional access leaves each type null when the assembly was not
                        // found.
                        _moniker = ImagingAssembly?.GetType("Microsoft.VisualStudio.Imaging.Interop.ImageMoniker");
                        _attributes = ImagingAssembly?.GetType("Microsoft.VisualStudio.Imaging.Interop.ImageAttributes");
                        _library = ImagingAssembly?.GetType("Microsoft.VisualStudio.Imaging.ImageLibrary");
                    }

                    return _moniker != null && _attributes != null && _library != null;
                }
            }

            /// <summary>
            /// https://docs.microsoft.com/en-us/uwp/api/microsoft.visualstudio.imaging.imagelibrary
            /// </summary>
            public class ImageLibrary
            {
                private static bool _initialised = false;
                private static Type _type;
                private static PropertyInfo _default;
                private static MethodInfo _getImage;
                /// <summary>
                /// Holds the library's Default instance without keeping it alive; it is fetched
                /// again through the Default property after it has been collected.
                /// </summary>
                private static WeakReference _defaultRef = new WeakReference(null);

                public static bool IsSupported
                {
                    get { return Init(); }
                }

                /// <summary>
                /// Runs its lookups only once, like CommonTypes. GetImage is matched among public
                /// instance methods by its exact parameter types, the reflected moniker and
                /// attributes types.
                /// </summary>
                private static bool Init()
                {
                    if (!_initialised)
                    {
                        _initialised = true;

                        _type = CommonTypes.Library;

                        // Default is read as a static property, which yields the shared library
                        // instance used by GetImage.
                        _default = _type.GetProperty("Default");

                        _getImage = _type.GetMethod(
                            "GetImage",
                            BindingFlags.Instance | BindingFlags.Public, null,
                            new[] { CommonTypes.Moniker, CommonTypes.Attributes }, null);
                    }

                    return _type != null && _default != null && _getImage != null;
                }

                /// <summary>
                /// Both arguments must be non-null, since CreateObject is called on them directly.
                /// Returns null when the library, its Default instance or either reflected object
                /// is unavailable.
                /// </summary>
                public static object GetImage(ImageMoniker moniker, ImageAttributes attributes)
                {
                    if (!Init())
                        return null;

                    object imageLibrary = _defaultRef.Target;

                    if (imageLibrary == null)
                    {
                        imageLibrary = _default.GetValue(null, null);
                        _defaultRef.Target = imageLibrary;
                    }

                    if (imageLibrary != null)
                    {
                        // The mirrors are turned into instances of the reflected types just before
                        // the call.
                        var objMoniker = moniker.CreateObject();
                        var objAttribs = attributes.CreateObject();
                        if(objMoniker != null && objAttribs !=null)
                            return _getImage?.Invoke(imageLibrary, new[] { objMoniker, objAttribs });
                    }

                    return null;
                }
            }

            /// <summary>
            /// Plain copy of the reflected moniker's Guid and Id fields, filled in by MonikerImage.
            /// </summary>
            public class ImageMoniker
            {
                private static bool _initialised = false;
                private static Type _type;

                private static FieldInfo _guid;
                private static FieldInfo _id;

                public Guid Guid;
                public Int32 Id;

                /// <summary>
                /// The lookup runs once, and both the Guid and the Id field must exist on the
                /// reflected type.
                /// </summary>
                private static bool Init()
                {
                    if (!_initialised)
                    {
                        _initialised = true;

                        _type = CommonTypes.Moniker;

                        _guid = _type.GetField("Guid");
                        _id = _type.GetField("Id");
                    }

                    return _type != null && _guid != null && _id != null;
                }

                public object CreateObject()
                {
                    if (Init())
                    {
                        // If the reflected type is a value type, CreateInstance returns it boxed,
                        // and FieldInfo.SetValue writes into that same box, so the returned object
                        // carries the copied values.
                        var instance = Activator.CreateInstance(_type);

                        _guid?.SetValue(instance, Guid);
                        _id?.SetValue(instance, Id);

                        return instance;
                    }

                    return null;
                }
            }

            /// <summary>
            /// Plain copy of the attribute fields, converted by CreateObject into an instance of
            /// the reflected attributes type.
            /// </summary>
            public class ImageAttributes
            {
                private static Type _type;
                private static FieldInfo _structSize;
                private static FieldInfo _flags;
                private static FieldInfo _logicalHeight;
                private static FieldInfo _logicalWidth;
                private static FieldInfo _dpi;
                private static FieldInfo _format;
                private static FieldInfo _imageType;
                private static FieldInfo _background;

                public Int32 StructSize;
                public UInt32 Flags;
                public Int32 LogicalWidth;
                public Int32 LogicalHeight;
                public Int32 Dpi;
                public UInt32 Format;
                public UInt32 ImageType;
                public UInt32 Background;

                /// <summary>
                /// Unlike the other Init methods, this one uses _type == null as its marker, so the
                /// lookup is retried on every call while the type is still unresolved. All eight
                /// fields must be found before CreateObject proceeds.
                /// </summary>
                private static bool Init()
                {
                    if (_type == null)
                    {
                        _type = CommonTypes.Attributes;

                        _structSize = _type.GetField("StructSize");
                        _flags = _type.GetField("Flags");
                        _logicalHeight = _type.GetField("LogicalHeight");
                        _logicalWidth = _type.GetField("LogicalWidth");
                        _dpi = _type.GetField("Dpi");
                        _format = _type.GetField("Format");
                        _imageType = _type.GetField("ImageType");
                        _background = _type.GetField("Background");
                    }

                    return _type != null
                        && _structSize != null
                        && _flags != null
                        && _logicalHeight != null
                        && _logicalWidth != null
                        && _dpi != null
                        && _format != null
                        && _imageType != null
                        && _background != null;
                }

                public object CreateObject()
                {
                    if (Init())
                    {
                        // Field values are copied onto the new instance one by one. Each reflected
                        // field's type has to accept the int or uint value set here, or SetValue
                        // throws.
                        var instance = Activator.CreateInstance(_type);

                        _structSize?.SetValue(instance, StructSize);
                        _flags?.SetValue(instance, Flags);
                        _logicalHeight?.SetValue(instance, LogicalHeight);
                        _logicalWidth?.SetValue(instance, LogicalWidth);
                        _dpi?.SetValue(instance, Dpi);
                        _format?.SetValue(instance, Format);
                        _imageType?.SetValue(instance, ImageType);
                        _background?.SetValue(instance, Background);

                        return instance;
                    }

                    return null;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Minimal requirement for getting dpi x &amp; y, preferrably around .Net4 or .Net4.5
    /// </summary>
    public class DpiHelper
    {
        /// <summary>
        /// Cached reflection results; m_getDpiScale holds the DpiScaleX and DpiScaleY properties of
        /// the object that VisualTreeHelper.GetDpi returns.
        /// </summary>
        private static MethodInfo m_getDpiFnc;
        private static PropertyInfo[] m_getDpiScale;
        private static bool m_getDpiInitialised = false;

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/wingdi/nf-wingdi-getdevicecaps
        /// </summary>
        private class NativeMethods
        {
            public enum DeviceCaps
            {
                LOGPIXELSX = 88,
                LOGPIXELSY = 90
            }

            [DllImport("user32.dll")]
            internal static extern IntPtr GetDC(IntPtr hwnd);
            [DllImport("gdi32.dll")]
            internal static extern int GetDeviceCaps(IntPtr hdc, DeviceCaps index);
            [DllImport("user32.dll")]
            internal static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        }

        /// <summary>
        /// Reads the screen DPI from GDI and divides it by 96 to give a scale; e.g. 144 pixels per
        /// logical inch gives 1.5. Axes that are not requested are 0, and when no device context is
        /// obtained, each requested axis falls back to 1.
        /// </summary>
        private static Vector GetSystemDpiScale(bool getX = true, bool getY = true)
        {
            // A zero window handle asks for the device context of the whole screen; the finally
            // block releases it even if GetDeviceCaps throws.
            IntPtr hdc = NativeMethods.GetDC(IntPtr.Zero);
            if (hdc != IntPtr.Zero)
            {
                try
                {
                    return new Vector
                    {
                        X = getX ? NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCaps.LOGPIXELSX) / 96.0 : 0,
                        Y = getY ? NativeMethods.GetDeviceCaps(hdc, NativeMethods.DeviceCaps.LOGPIXELSY) / 96.0 : 0
                    };
                }
                finally
                {
                    NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
                }
            }
            else
            {
                return new Vector(getX ? 1 : 0, getY ? 1 : 0);
            }
        }

        private static void InitGetDpi()
        {
            if (!m_getDpiInitialised)
            {
                // Resolved by name so the code runs whether or not the framework provides
                // VisualTreeHelper.GetDpi; a missing method leaves null, which is not looked up
                // again.
                m_getDpiFnc = typeof(VisualTreeHelper).GetMethod("GetDpi");
                m_getDpiInitialised = true;
            }
        }

        public static bool IsGetDpiNativelySupported
        {
            get
            {
                InitGetDpi();
                return m_getDpiFnc != null;
            }
        }

        /// <summary>
        /// Tries three sources in order: the framework's per-visual GetDpi, the visual's
        /// presentation source transform, then the system DPI. A null visual goes straight to the
        /// system value. Requested axes hold scale factors, where 1 means 96 DPI; unrequested axes
        /// are 0.
        /// </summary>
        public static Vector GetDpiScale(Visual visual, bool getX = true, bool getY = true)
        {
            if (visual == null)
            {
                return GetSystemDpiScale(getX, getY);
            }

            InitGetDpi();
            if (m_getDpiFnc != null)
            {
                var dpiInfo = m_getDpiFnc.Invoke(null, new Visual[] { visual });
                if (dpiInfo != null)
                {
                    // The property lookups come from the first returned object and are reused on
                    // later calls.
                    if (m_getDpiScale == null)
                    {
                        var type = dpiInfo.GetType();
                        m_getDpiScale = new[]
                        {
                            type.GetProperty("DpiScaleX"),
                            type.GetProperty("DpiScaleY")
                        };
                    }

                    if (m_getDpiScale != null && m_getDpiScale[0] != null && m_getDpiScale[1] != null)
                    {
                        return new Vector
                        {
                            X = getX ? (double)m_getDpiScale[0].GetValue(dpiInfo, null) : 0,
                            Y = getY ? (double)m_getDpiScale[1].GetValue(dpiInfo, null) : 0
                        };
                    }
                }
            }

            // Works only for a visual currently connected to a presentation source; the diagonal
            // of the device transform holds the X and Y scale.
            var compositionTarget = PresentationSource.FromVisual(visual);
            if (compositionTarget != null)
            {
                var m = compositionTarget.CompositionTarget.TransformToDevice;
                return new Vector
                {
                    X = getX ? m.M11 : 0,
                    Y = getY ? m.M22 : 0
                };
            }

            return GetSystemDpiScale(getX, getY);
        }

        /// <summary>
        /// Converts the scale to DPI; e.g. a scale of 1.25 gives 120. Unrequested axes stay 0.
        /// </summary>
        public static Vector GetDpi(Visual visual, bool getX = true, bool getY = true)
        {
            var s = GetDpiScale(visual, getX, getY);
            return s * 96;
        }

        /// <summary>
        /// Pixels per device-independent pixel equals the vertical scale; X is not requested
        /// because it is not used.
        /// </summary>
        public static double GetPixelsPerDip(Visual visual)
        {
            return GetDpiScale(visual, getX: false).Y;
        }
    }
}

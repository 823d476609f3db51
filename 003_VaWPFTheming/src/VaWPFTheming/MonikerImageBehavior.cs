/*
 * Lets an element be given an image moniker (a Guid plus an int id) through WPF attached
 * properties, and keeps the image shown for it updated as the element's state changes. The moniker
 * can be set directly, as a Tuple, from a native pointer, or as an id in one of two catalogs whose
 * Guids come from MonikerImage.VaImageCatalogGuid and KnownImageIds.ImageCatalogGuid. Every such
 * change reaches OnMonikerChanged, which picks a handler class from the element itself or from the
 * image's nearest MenuItem, ListBoxItem or ButtonBase ancestor. Each handler wraps a MonikerImage
 * and hooks Loaded and Unloaded; while loaded, changes to selected state properties, and DPI
 * changes, queue a deferred refresh. That refresh feeds DPI, enabled state and a background to the
 * MonikerImage, then assigns the ImageSource it returns to the Image.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.PlatformUI;

namespace VaWPFTheming
{
    public class MonikerImageBehavior
    {        
        /// <summary>
        /// Holds the moniker as a Tuple&lt;Guid, int&gt; rather than an ImageMoniker; the default
        /// null means unset. For example, SetMoniker(el, Tuple.Create(g, 5)) reaches
        /// OnMonikerChanged and builds a handler for moniker {g, 5}.
        /// </summary>
        public static readonly DependencyProperty MonikerProperty = DependencyProperty.RegisterAttached("Moniker", typeof(Tuple<Guid, int>), typeof(MonikerImageBehavior), new PropertyMetadata(null, OnMonikerChanged));
        /// <summary>
        /// The int becomes the id of a moniker whose Guid is MonikerImage.VaImageCatalogGuid. With
        /// a default of 0, setting 0 on an element that never held another value raises no
        /// callback, because WPF calls the change callback only when the effective value changes.
        /// </summary>
        public static readonly DependencyProperty VaImageIndexProperty = DependencyProperty.RegisterAttached("VaImageIndex", typeof(int), typeof(MonikerImageBehavior), new PropertyMetadata(0, OnVaImageIndexChanged));
        /// <summary>
        /// Same as VaImageIndex, but the id is paired with KnownImageIds.ImageCatalogGuid, and the
        /// same rule for the default 0 applies.
        /// </summary>
        public static readonly DependencyProperty KnownImageIndexProperty = DependencyProperty.RegisterAttached("KnownImageIndex", typeof(int), typeof(MonikerImageBehavior), new PropertyMetadata(0, OnKnownImageIndexChanged));
        /// <summary>
        /// Has no change callback. It only marks an element so that FindBackgroundSourceChild and
        /// FindBackgroundSourceParent can pick the element whose appearance is used as the image
        /// background.
        /// </summary>
        public static readonly DependencyProperty IsBackgroundSourceProperty = DependencyProperty.RegisterAttached("IsBackgroundSource", typeof(bool), typeof(MonikerImageBehavior), new PropertyMetadata(false));
        /// <summary>
        /// Written true by each handler on every Image it assigns a moniker source to. Within this
        /// file it is only set and exposed through its accessors.
        /// </summary>
        public static readonly DependencyProperty IsMonikerImageProperty = DependencyProperty.RegisterAttached("IsMonikerImage", typeof(bool), typeof(MonikerImageBehavior), new PropertyMetadata(false));
        /// <summary>
        /// Defaults to true. The ListBoxItem and Button handlers theme only when both the item and
        /// the image keep it true; BasicImageHandler checks only the image, and
        /// MenuItemMonikerHandler does not read it.
        /// </summary>
        public static readonly DependencyProperty ImageThemingProperty = DependencyProperty.RegisterAttached("ImageTheming", typeof(bool), typeof(MonikerImageBehavior), new PropertyMetadata(true));
        
        /// <summary>
        /// Mirrors the ImageMoniker fields for marshalling from unmanaged memory. C# structs are
        /// sequential by default, so the Guid sits at offset 0 (16 bytes) and the int at offset 16.
        /// </summary>
        private struct ImageMonikerSequential
        {
            public Guid Guid;
            public int Id;
        }
        
        /// <summary>
        /// Returns null for a zero pointer and for any exception thrown while marshalling;
        /// otherwise it copies the Guid and Id read at the pointer into a new ImageMoniker.
        /// </summary>
        public static ImageMoniker? MonikerFromIntPtr(IntPtr monikerPtr)
        {
            try
            {
                if (monikerPtr == IntPtr.Zero)
                    return null;

                // Reads 20 bytes starting at the pointer, so the caller must pass memory laid out
                // as a Guid followed by an int.
                ImageMonikerSequential mon = (ImageMonikerSequential)Marshal.PtrToStructure(monikerPtr, typeof(ImageMonikerSequential));
                return new ImageMoniker { Guid = mon.Guid, Id = mon.Id };
            }
            catch { }
            return null;
        }
        /// <summary>
        /// The tuple must be non-null; Item1 becomes the Guid and Item2 becomes the Id.
        /// </summary>
        public static ImageMoniker ImageMonikerFromTuple(Tuple<Guid, int> tup)
        {
            return new ImageMoniker { Guid = tup.Item1, Id = tup.Item2 };
        }
        public static Tuple<Guid, int> TupleFromImageMoniker(ImageMoniker moniker)
        {
            return Tuple.Create(moniker.Guid, moniker.Id);
        }
        /// <summary>
        /// A zero or unreadable pointer turns into null, which clears Moniker; the change callback
        /// treats that as a reset and leaves any existing image alone.
        /// </summary>
        public static void SetImageMonikerPtr(FrameworkElement element, IntPtr monikerPtr)
        {
            SetImageMoniker(element, MonikerFromIntPtr(monikerPtr));
        }
        /// <summary>
        /// Stores the moniker as a Tuple so that the change callback and GetMoniker always see the
        /// same representation; null clears the property.
        /// </summary>
        public static void SetImageMoniker(FrameworkElement element, ImageMoniker? value)
        {
            if (value.HasValue)
                element.SetValue(MonikerProperty, TupleFromImageMoniker(value.Value));
            else
                element.SetValue(MonikerProperty, null);
        }
        /// <summary>
        /// Returns null both when the property is unset and when it holds something other than a
        /// Tuple&lt;Guid, int&gt;.
        /// </summary>
        public static ImageMoniker? GetImageMoniker(FrameworkElement element)
        {
            Tuple<Guid, int> tup = element.GetValue(MonikerProperty) as Tuple<Guid, int>;
            if (tup == null)
                return null;
            return ImageMonikerFromTuple(tup);
        }
        /// <summary>
        /// The Get/Set pair named after the registered name "Moniker" is what lets XAML and
        /// bindings use the attached property.
        /// </summary>
        public static void SetMoniker(FrameworkElement element, Tuple<Guid, int> value)
        {
            element.SetValue(MonikerProperty, value);
        }
        public static Tuple<Guid, int> GetMoniker(FrameworkElement element)
        {
            return element.GetValue(MonikerProperty) as Tuple<Guid, int>;
        }

        public static void SetVaImageIndex(FrameworkElement element, int value)
        {
            element.SetValue(VaImageIndexProperty, value);
        }
        public static int GetVaImageIndex(FrameworkElement element)
        {
            return (int)element.GetValue(VaImageIndexProperty);
        }

        public static void SetKnownImageIndex(FrameworkElement element, int value)
        {
            element.SetValue(KnownImageIndexProperty, value);
        }
        public static int GetKnownImageIndex(FrameworkElement element)
        {
            return (int)element.GetValue(KnownImageIndexProperty);
        }

        /// <summary>
        /// Takes DependencyObject rather than FrameworkElement, because the tree walks in
        /// FindBackgroundSourceChild/Parent test arbitrary nodes.
        /// </summary>
        public static void SetIsBackgroundSource(DependencyObject element, bool value)
        {
            element.SetValue(IsBackgroundSourceProperty, value);
        }
        public static bool GetIsBackgroundSource(DependencyObject element)
        {
            return (bool)element.GetValue(IsBackgroundSourceProperty);
        }
        public static void SetIsMonikerImage(Image image, bool value)
        {
            image.SetValue(IsMonikerImageProperty, value);
        }
        public static bool GetIsMonikerImage(Image image)
        {
            return (bool)image.GetValue(IsMonikerImageProperty);
        }
        public static void SetImageTheming(FrameworkElement element, bool value)
        {
            element.SetValue(ImageThemingProperty, value);
        }
        public static bool GetImageTheming(FrameworkElement element)
        {
            return (bool)element.GetValue(ImageThemingProperty);
        }

        /// <summary>
        /// Visits descendants through WindowHelp.ForeachChildOfType and stops at the first node the
        /// traversal reports with IsBackgroundSource true, because returning false ends the
        /// enumeration. Returns null when no descendant is marked.
        /// </summary>
        public static DependencyObject FindBackgroundSourceChild(DependencyObject element)
        {
            DependencyObject bgSrc = null;

            // find child image that is marked as BackgroundSource...
            WindowHelp.ForeachChildOfType<DependencyObject>(element, (System.Windows.DependencyObject ch) =>
            {
                if (GetIsBackgroundSource(ch))
                {
                    bgSrc = ch;
                    return false; // stop enumerate...
                }
                else
                {
                    return true;
                }
            });
            return bgSrc;
        }
        /// <summary>
        /// Asks WindowHelp.GetParentIf for an ancestor with IsBackgroundSource set;
        /// BasicImageHandler treats a null result as "no marked ancestor".
        /// </summary>
        public static DependencyObject FindBackgroundSourceParent(DependencyObject element)
        {
            DependencyObject res = WindowHelp.GetParentIf(element, (obj) =>
            {
                return GetIsBackgroundSource(obj);
            });
            return res;
        }


        /// <summary>
        /// Tests in a fixed order: a MenuItem itself first, then for an Image its MenuItem,
        /// ListBoxItem and ButtonBase ancestors, and otherwise a plain image handler. For example,
        /// an Image in a Button inside a ListBoxItem gets ListBoxItemMonikerHandler, because
        /// ListBoxItem is checked first. Any other element type is ignored. Each call builds a new
        /// handler with its own MonikerImage; the handler is not stored, and stays reachable
        /// through the delegates it adds to the element's Loaded and Unloaded events.
        /// </summary>
        static void OnMonikerChanged(DependencyObject obj, ImageMoniker mon)
        {
            if (obj is MenuItem)
            {
                // With no Image passed, the handler later uses the MenuItem's Icon if that is an
                // Image, or creates one.
                MenuItemMonikerHandler menuitemHandler = new MenuItemMonikerHandler(obj as MenuItem, null, new MonikerImage(mon.Guid, mon.Id));
            }
            else if (obj is Image)
            {
                MenuItem menuItem = WindowHelp.GetParentOfType<MenuItem>(obj as Image);
                if (menuItem != null)
                {
                    MenuItemMonikerHandler menuitemHandler = new MenuItemMonikerHandler(menuItem, obj as Image, new MonikerImage(mon.Guid, mon.Id));
                }
                else
                {
                    ListBoxItem listboxItem = WindowHelp.GetParentOfType<ListBoxItem>(obj as Image);
                    if (listboxItem != null)
                    {
                        new ListBoxItemMonikerHandler(listboxItem, obj as Image, new MonikerImage(mon.Guid, mon.Id));
                    }
                    else
                    {
                        ButtonBase baseItem = WindowHelp.GetParentOfType<ButtonBase>(obj as Image);
                        if (baseItem != null)
                        {
                            new ButtonMonikerHandler(baseItem, obj as Image, new MonikerImage(mon.Guid, mon.Id));
                        }
                        else
                        {
                            new BasicImageHandler(obj as Image, new MonikerImage(mon.Guid, mon.Id));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Callback registered for MonikerProperty. It returns on reset (null) without touching the
        /// current image and ignores values that are not a Tuple&lt;Guid, int&gt;.
        /// </summary>
        private static void OnMonikerChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // element is reset
            if (args.NewValue == null)
                return;

            Tuple<Guid, int> mon = args.NewValue as Tuple<Guid, int>;
            if (mon != null)
                OnMonikerChanged(obj, ImageMonikerFromTuple(mon));
        }
                
        /// <summary>
        /// Builds a moniker from the catalog Guid and the new index; for example, VaImageIndex = 12
        /// gives {VaImageCatalogGuid, 12}, which is then dispatched like a directly set moniker.
        /// </summary>
        static void OnVaImageIndexChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // element is reset
            if (args.NewValue == null)
                return;

            ImageMoniker vaMoniker = new ImageMoniker { Guid = MonikerImage.VaImageCatalogGuid, Id = (int)args.NewValue };
            OnMonikerChanged(obj, vaMoniker);
        }

        /// <summary>
        /// Same path as OnVaImageIndexChanged, but uses the known-images catalog Guid;
        /// KnownImageIndex = 7 gives {KnownImageIds.ImageCatalogGuid, 7}.
        /// </summary>
        static void OnKnownImageIndexChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // element is reset
            if (args.NewValue == null)
                return;

            ImageMoniker knwMoniker = new ImageMoniker { Guid = KnownImageIds.ImageCatalogGuid, Id = (int)args.NewValue };
            OnMonikerChanged(obj, knwMoniker);
        }


        //////// handlers for image parents
        public class MenuItemMonikerHandler
        {
            readonly static bool ThemeImages = true;
            
            /// <summary>
            /// Holds only weak references to the menu item, image and background visual, so the
            /// handler does not keep those elements alive.
            /// </summary>
            private readonly MonikerImage monikerImg;
            /// <summary>
            /// Filled in OnLoaded with the visual whose appearance is passed to
            /// MonikerImage.SetBackground during each refresh.
            /// </summary>
            private readonly WeakReference<Visual> weakBgSrc = new WeakReference<Visual>(null);
            private readonly WeakReference<System.Windows.Controls.MenuItem> weakMenuItem = new WeakReference<System.Windows.Controls.MenuItem>(null);
            /// <summary>
            /// May start empty when the moniker was set on the MenuItem itself. After each refresh
            /// it points to whichever Image received the source.
            /// </summary>
            private readonly WeakReference<Image> weakImage = new WeakReference<Image>(null);

            /// <summary>
            /// Subscribes to Loaded before testing IsLoaded. An item that is already loaded will
            /// not raise Loaded again, so OnLoaded is called directly, with null event args.
            /// </summary>
            public MenuItemMonikerHandler(MenuItem menuItem, Image img, MonikerImage moniker)
            {
                monikerImg = moniker;
                weakMenuItem.SetTarget(menuItem);
                weakImage.SetTarget(img);

                menuItem.Loaded += OnLoaded;
                menuItem.Unloaded += OnUnloaded;                
                if (menuItem.IsLoaded)
                    OnLoaded(menuItem, null);
            }

            /// <summary>
            /// Each property change queues one deferred refresh. If the menu item has been
            /// collected by the time it runs, the refresh does nothing.
            /// </summary>
            private void OnPropertyChanged(object sender, EventArgs e)
            {
                // Delay update, since many properties are set most times together, but are not ready when any of them changes...
                WindowHelp.DelayInvoke(TimeSpan.Zero, null, () => 
                {
                    MenuItem menuItem;
                    weakMenuItem.TryGetTarget(out menuItem);

                    if (menuItem != null)
                    {
                        // DPI, enabled state and background are all pushed into the MonikerImage
                        // before GetImageSource, so the returned source reflects the current
                        // state.
                        monikerImg.SetDpi(menuItem);
                        monikerImg.IsEnabled = (bool)menuItem.IsEnabled;
                        if (!ThemeImages)
                        {
                            monikerImg.SetBackground(null);
                        }
                        else
                        {
                            Visual visual;
                            // When no background visual is recorded, or it has been collected, the
                            // background set by an earlier refresh is left unchanged.
                            if (weakBgSrc.TryGetTarget(out visual))
                                monikerImg.SetBackground(visual, true);
                        }
                        
                        {
                            // A null source leaves whatever the Image currently shows.
                            ImageSource source = monikerImg.GetImageSource();
                            if (source != null)
                            {
                                // Removes DpiChanged before adding it, so repeated refreshes of
                                // the same Image keep exactly one subscription.
                                void SetImage(Image image)
                                {
                                    weakImage.SetTarget(image);
                                    MonikerImageBehavior.SetIsMonikerImage(image, true);
                                    image.DpiChanged -= Image_DpiChanged;
                                    image.DpiChanged += Image_DpiChanged;
                                    image.Source = source;
                                    image.InvalidateVisual();
                                }

                                Image imgTarget;
                                // Target choice is: the remembered Image, then the MenuItem's Icon
                                // if it is an Image, else a new Image placed in Icon. SetImage
                                // remembers the choice, so later refreshes reuse it.
                                if (weakImage.TryGetTarget(out imgTarget))
                                {
                                    SetImage(imgTarget);
                                }
                                else
                                {
                                    Image imgDef = menuItem.Icon as Image;
                                    if (imgDef != null)
                                    {
                                        SetImage(imgDef);
                                    }
                                    else
                                    {
                                        Image imgNew = new Image();
                                        menuItem.Icon = imgNew;
                                        SetImage(imgNew);
                                    }
                                }
                            }
                        }
                    }
                });
            }
            /// <summary>
            /// A DPI change reruns the whole refresh so that SetDpi sees the new scale and a
            /// matching source is assigned.
            /// </summary>
            private void Image_DpiChanged(object sender, DpiChangedEventArgs e)
            {
                OnPropertyChanged(sender, e);
            }


            /// <summary>
            /// Picks the background visual in this order: a descendant marked IsBackgroundSource;
            /// else the template parts named "ItemBackground" then "Icon"; else the menu item
            /// itself. For example, a template with only an "Icon" part uses that part.
            /// </summary>
            private void OnLoaded(object sender, RoutedEventArgs e)
            {
                MenuItem menuItem = (sender as MenuItem);
                Visual bgSrcElem = MonikerImageBehavior.FindBackgroundSourceChild(menuItem) as Visual;
                if (bgSrcElem != null)
                {
                    weakBgSrc.SetTarget(bgSrcElem);
                }
                else if (menuItem.Template != null)
                {
                    // FindName yields null when the template has no element of that name, and the
                    // ?? chain then falls through to the next candidate.
                    DependencyObject objItemBackground = menuItem.Template?.FindName("ItemBackground", menuItem) as DependencyObject;
                    DependencyObject objIcon = menuItem.Template?.FindName("Icon", menuItem) as DependencyObject;
                    weakBgSrc.SetTarget((objItemBackground as Visual) ?? ((objIcon as Visual) ?? menuItem));
                }
                else
                {
                    weakBgSrc.SetTarget(menuItem); // some defualt...
                }


                // Any change to these five properties queues a refresh. OnUnloaded must detach the
                // same five pairs.
                WindowHelp.AttachPropertyChangedHandler(menuItem, OnPropertyChanged,
                                                new Tuple<DependencyProperty, Type>(MenuItem.IsHighlightedProperty, typeof(MenuItem)),
                                                new Tuple<DependencyProperty, Type>(MenuItem.IsPressedProperty, typeof(MenuItem)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));

                // Runs an initial refresh so the image appears without waiting for a state change;
                // e is null when called from the constructor.
                OnPropertyChanged(sender, e);
            }
            /// <summary>
            /// Loaded and Unloaded stay subscribed, so a later reload attaches the listeners again.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e)
            {
                MenuItem menuItem = (sender as MenuItem);

                WindowHelp.DetachPropertyChangedHandler(menuItem, OnPropertyChanged,
                                        new Tuple<DependencyProperty, Type>(MenuItem.IsHighlightedProperty, typeof(MenuItem)),
                                        new Tuple<DependencyProperty, Type>(MenuItem.IsPressedProperty, typeof(MenuItem)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));

                // Only the Image currently in Icon loses its DpiChanged subscription here.
                Image img = menuItem.Icon as Image;
                if (img != null)
                {
                    img.DpiChanged -= Image_DpiChanged;
                }
            }
        }

        /// <summary>
        /// Refreshes only when both the ListBoxItem and the Image are still alive, and uses the
        /// Image itself as the background for theming.
        /// </summary>
        public class ListBoxItemMonikerHandler
        {
            private readonly MonikerImage monikerImg;
            private readonly WeakReference<ListBoxItem> weakItem = new WeakReference<ListBoxItem>(null);
            private readonly WeakReference<Image> weakImage = new WeakReference<Image>(null);

            /// <summary>
            /// Same load order as the menu handler: subscribe first, then call OnLoaded directly if
            /// the item is already loaded.
            /// </summary>
            public ListBoxItemMonikerHandler(ListBoxItem menuItem, Image img, MonikerImage moniker)
            {
                monikerImg = moniker;
                weakItem.SetTarget(menuItem);
                weakImage.SetTarget(img);

                menuItem.Loaded += OnLoaded;
                menuItem.Unloaded += OnUnloaded;                
                if (menuItem.IsLoaded)
                    OnLoaded(menuItem, null);
            }

            private void OnPropertyChanged(object sender, EventArgs e)
            {
                // Delay update, since many properties are set most times together, but are not ready when any of them changes...
                WindowHelp.DelayInvoke(TimeSpan.Zero, null, () => 
                {
                    ListBoxItem li;
                    Image img;
                    weakItem.TryGetTarget(out li);                    
                    weakImage.TryGetTarget(out img);

                    if (li != null && img != null)
                    {
                        monikerImg.SetDpi(li);
                        monikerImg.IsEnabled = li.IsEnabled;
                        // Theming is off when either the item or the image has ImageTheming false.
                        // For example, the item true and the image false gives a null background.
                        if (!GetImageTheming(li) || !GetImageTheming(img))
                        {
                            monikerImg.SetBackground(null);
                        }
                        else
                        {
                            monikerImg.SetBackground(img, true);
                        }

                        {
                            ImageSource source = monikerImg.GetImageSource();
                            if (source != null)
                            {
                                // DpiChanged is not subscribed here, unlike the menu handler;
                                // OnLoaded adds it and OnUnloaded removes it.
                                SetIsMonikerImage(img, true);
                                img.Source = source;
                                img.InvalidateVisual();
                            }
                        }
                    }
                });
            }
            private void Image_DpiChanged(object sender, DpiChangedEventArgs e)
            {
                OnPropertyChanged(sender, e);
            }
            
            /// <summary>
            /// Watches IsSelectionActive, IsMouseOver, IsKeyboardFocused and IsEnabled on the item;
            /// OnUnloaded detaches the same four pairs.
            /// </summary>
            private void OnLoaded(object sender, RoutedEventArgs e)
            {
                WindowHelp.AttachPropertyChangedHandler(sender as ListBoxItem, OnPropertyChanged,
                                                new Tuple<DependencyProperty, Type>(Selector.IsSelectionActiveProperty, typeof(Selector)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
                // Added on each load and removed on each unload, so a load/unload cycle leaves no
                // extra subscription.
                Image img;
                if (weakImage.TryGetTarget(out img))
                {
                    img.DpiChanged += Image_DpiChanged;
                }
                OnPropertyChanged(sender, e);
            }
            /// <summary>
            /// Removes DpiChanged from the image, if it is still alive, and then detaches the four
            /// property listeners added in OnLoaded.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e)
            {
                ListBoxItem menuItem = (sender as ListBoxItem);

                {
                    Image img;
                    if (weakImage.TryGetTarget(out img))
                    {
                        img.DpiChanged -= Image_DpiChanged;
                    }
                }

                WindowHelp.DetachPropertyChangedHandler(menuItem, OnPropertyChanged,
                                        new Tuple<DependencyProperty, Type>(Selector.IsSelectionActiveProperty, typeof(Selector)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
            }
        }

        /// <summary>
        /// Works the same way as ListBoxItemMonikerHandler, but for an Image inside a ButtonBase,
        /// and listens to IsPressed instead of selection state.
        /// </summary>
        public class ButtonMonikerHandler
        {
            private readonly MonikerImage monikerImg;
            private readonly WeakReference<ButtonBase> weakButton = new WeakReference<ButtonBase>(null);
            private readonly WeakReference<Image> weakImage = new WeakReference<Image>(null);
            
            public ButtonMonikerHandler(ButtonBase button, Image img, MonikerImage moniker)
            {
                monikerImg = moniker;
                weakButton.SetTarget(button);
                weakImage.SetTarget(img);

                button.Loaded += OnLoaded;
                button.Unloaded += OnUnloaded;                
                if (button.IsLoaded)
                    OnLoaded(button, null);
            }

            private void OnPropertyChanged(object sender, EventArgs e)
            {
                // Delay update, since many properties are set most times together, but are not ready when any of them changes...
                WindowHelp.DelayInvoke(TimeSpan.Zero, null, () => 
                {
                    ButtonBase li;
                    Image img;

                    weakButton.TryGetTarget(out li);
                    weakImage.TryGetTarget(out img);

                    if (li != null && img != null)
                    {
                        monikerImg.SetDpi(li);
                        monikerImg.IsEnabled = li.IsEnabled;
                        // Theming needs ImageTheming true on both the button and the image;
                        // otherwise the background is cleared.
                        if (!GetImageTheming(li) || !GetImageTheming(img))
                        {
                            monikerImg.SetBackground(null);
                        }
                        else
                        {
                            monikerImg.SetBackground(img, true);
                        }

                        {
                            ImageSource source = monikerImg.GetImageSource();
                            if (source != null)
                            {
                                SetIsMonikerImage(img, true);
                                img.Source = source;
                                img.InvalidateVisual();
                            }
                        }
                    }
                });
            }
            private void Image_DpiChanged(object sender, DpiChangedEventArgs e)
            {
                OnPropertyChanged(sender, e);
            }
            
            private void OnLoaded(object sender, RoutedEventArgs e)
            {
                // The four pairs attached here must match the ones OnUnloaded detaches.
                WindowHelp.AttachPropertyChangedHandler(sender as ButtonBase, OnPropertyChanged,
                                                new Tuple<DependencyProperty, Type>(ButtonBase.IsPressedProperty, typeof(ButtonBase)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                                new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
                
                Image img;
                if (weakImage.TryGetTarget(out img))
                {
                    img.DpiChanged += Image_DpiChanged;
                }
                
                OnPropertyChanged(sender, e);
            }
            /// <summary>
            /// Removes DpiChanged first, then detaches the same four properties that OnLoaded
            /// attached.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e)
            {
                ButtonBase menuItem = (sender as ButtonBase);

                {
                    Image img;
                    if (weakImage.TryGetTarget(out img))
                    {
                        img.DpiChanged -= Image_DpiChanged;
                    }
                }

                WindowHelp.DetachPropertyChangedHandler(menuItem, OnPropertyChanged,
                                        new Tuple<DependencyProperty, Type>(ButtonBase.IsPressedProperty, typeof(ButtonBase)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)),
                                        new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
            }
        }

        /// <summary>
        /// Used for an Image with no MenuItem, ListBoxItem or ButtonBase ancestor. It listens to a
        /// marked ancestor's appearance properties or, when there is none, to the image's own
        /// IsEnabled.
        /// </summary>
        public class BasicImageHandler
        {
            private readonly MonikerImage monikerImg;
            private readonly WeakReference<DependencyObject> weakBgSrc = new WeakReference<DependencyObject>(null); // background source for theming
            /// <summary>
            /// Filled once, on the first load, and reused both for later loads and for detaching in
            /// OnUnloaded.
            /// </summary>
            private readonly List<Tuple<DependencyProperty, Type>> props = new List<Tuple<DependencyProperty, Type>>(); // control's properties
            private readonly WeakReference<Image> weakImage = new WeakReference<Image>(null);

            public BasicImageHandler(Image image, MonikerImage moniker)
            {
                monikerImg = moniker;
                weakImage.SetTarget(image);
                image.Loaded += OnLoaded;
                image.Unloaded += OnUnloaded;
                if (image.IsLoaded)
                    OnLoaded(image, null);
            }

            /// <summary>
            /// Uses the Image itself for DPI, enabled state and background, and reads ImageTheming
            /// only from the image.
            /// </summary>
            private void OnPropertyChanged(object sender, EventArgs e)
            {
                // Delay update, since many properties are set most times together, but are not ready when any of them changes...
                WindowHelp.DelayInvoke(TimeSpan.Zero, null, () =>
                {
                    Image img;
                    weakImage.TryGetTarget(out img);
                    if (img != null)
                    {
                        monikerImg.SetDpi(img);
                        monikerImg.IsEnabled = img.IsEnabled;

                        if (GetImageTheming(img))
                        {
                            monikerImg.SetBackground(img, true);
                        }
                        else
                        {
                            monikerImg.SetBackground(null);
                        }

                        {
                            ImageSource source = monikerImg.GetImageSource();
                            if (source != null)
                            {
                                SetIsMonikerImage(img, true);
                                img.Source = source;
                                img.InvalidateVisual();
                            }
                        }
                    }
                });
            }
            private void Image_DpiChanged(object sender, DpiChangedEventArgs e)
            {
                OnPropertyChanged(sender, e);
            }

            /// <summary>
            /// If a marked ancestor exists but yields no properties, no property listener is
            /// attached at all; only DpiChanged and the initial refresh apply.
            /// </summary>
            private void OnLoaded(object sender, RoutedEventArgs e)
            {
                Image img = sender as Image;

                DependencyObject bgSrc = MonikerImageBehavior.FindBackgroundSourceParent(img);
                if (bgSrc != null)
                {
                    // GetAppearancePropertiesByType only appends, so this check keeps a reload
                    // from adding the same pairs twice.
                    if (props.Count == 0)
                        MonikerImageBehavior.GetAppearancePropertiesByType(bgSrc, props);

                    if (props.Count > 0)
                    {
                        weakBgSrc.SetTarget(bgSrc);
                        WindowHelp.AttachPropertyChangedHandler(bgSrc, OnPropertyChanged, props);
                    }                        
                }
                else
                {
                    WindowHelp.AttachPropertyChangedHandler(sender as Image, OnPropertyChanged,
                                                    new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
                }
                
                // Subscribed on every load and removed on every unload.
                img.DpiChanged += Image_DpiChanged;
                OnPropertyChanged(sender, e);
            }
            /// <summary>
            /// Detaches IsEnabled from the image whichever branch OnLoaded took, and also detaches
            /// the stored properties from the background source if it is still alive.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e)
            {
                (sender as Image).DpiChanged -= Image_DpiChanged;

                WindowHelp.DetachPropertyChangedHandler(sender as Image, OnPropertyChanged,
                                        new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));

                DependencyObject bgSrc;
                if (props.Count > 0 && weakBgSrc.TryGetTarget(out bgSrc))
                    WindowHelp.DetachPropertyChangedHandler(bgSrc, OnPropertyChanged, props);
            }
        }

        

        // properties available on control for theming
        public static void GetAppearancePropertiesByType(object component, List<Tuple<DependencyProperty, Type>> props)
        {
            // Appends (Property, owner type) pairs and never clears the list. Any UIElement gets
            // IsEnabled, IsMouseOver and IsKeyboardFocused. MenuItem, ListBoxItem and ButtonBase
            // add their own state properties and skip the Background lookup. For example, a Border
            // yields 4 entries, a MenuItem 5 and a ListBoxItem 5.
            bool retGeneral = true;

            if (component is UIElement)
            {
                props.Add(new Tuple<DependencyProperty, Type>(UIElement.IsEnabledProperty, typeof(UIElement)));
                props.Add(new Tuple<DependencyProperty, Type>(UIElement.IsMouseOverProperty, typeof(UIElement)));
                props.Add(new Tuple<DependencyProperty, Type>(UIElement.IsKeyboardFocusedProperty, typeof(UIElement)));                
            }

            if (component is MenuItem)
            {
                props.Add(new Tuple<DependencyProperty, Type>(MenuItem.IsHighlightedProperty, typeof(MenuItem)));
                props.Add(new Tuple<DependencyProperty, Type>(MenuItem.IsPressedProperty, typeof(MenuItem)));
                retGeneral = false;
            }
            else if (component is ListBoxItem)
            {
                props.Add(new Tuple<DependencyProperty, Type>(ListBoxItem.IsSelectedProperty, typeof(ListBoxItem)));
                props.Add(new Tuple<DependencyProperty, Type>(Selector.IsSelectionActiveProperty, typeof(Selector)));
                retGeneral = false;
            }
            else if (component is ButtonBase)
            {
                props.Add(new Tuple<DependencyProperty, Type>(ButtonBase.IsPressedProperty, typeof(ButtonBase)));
                retGeneral = false;
            }

            // Looks up Background by type in the order Border, Panel, Control, TextBlock, and
            // otherwise by reflection on the runtime type. Any exception is swallowed, which keeps
            // the entries already added.
            if (retGeneral)
            {
                try
                {
                    if (component is Border)                    
                        props.Add(new Tuple<DependencyProperty, Type>(Border.BackgroundProperty, typeof(Border)));
                    else if (component is Panel)
                        props.Add(new Tuple<DependencyProperty, Type>(Panel.BackgroundProperty, typeof(Panel)));
                    else if (component is Control)
                        props.Add(new Tuple<DependencyProperty, Type>(Control.BackgroundProperty, typeof(Control)));
                    else if (component is TextBlock)
                        props.Add(new Tuple<DependencyProperty, Type>(TextBlock.BackgroundProperty, typeof(TextBlock)));
                    else
                    {
                        Type t = component.GetType();
                        // GetField with no binding flags finds public static and instance fields,
                        // so a public static BackgroundProperty field is found; for a static field
                        // the component argument is ignored.
                        DependencyProperty value = t.GetField("BackgroundProperty")?.GetValue(component) as DependencyProperty;

                        if (value != null)
                            props.Add(new Tuple<DependencyProperty, Type>(value, t));
                        else
                        {
                            // Falls back to a public property named BackgroundProperty when no
                            // such field exists; a type with neither adds no Background entry.
                            value = t.GetProperty("BackgroundProperty")?.GetValue(component, null) as DependencyProperty;
                            if (value != null)
                                props.Add(new Tuple<DependencyProperty, Type>(value, t));
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}

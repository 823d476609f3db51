using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The ask primitive's native surface: an information bar on VS's own main window,
    /// built on the public InfoBar wrappers in Microsoft.VisualStudio.Shell. Its
    /// options are hyperlinks; choosing one closes the bar and runs the option. The
    /// question's checkbox is planted as a real WPF CheckBox in the bar's layout, or,
    /// where that cannot be done, simulated as a toggle hyperlink.
    /// </summary>
    internal static class PWInfoBar
    {
        private static readonly ImageMoniker TomatoMoniker = new ImageMoniker { Guid = new Guid("0F7606F3-8EAD-42ED-8D5A-EDF90834B50E"), Id = 124 };

        // Art for hosts that do not use the catalog moniker; built once and frozen.
        private static readonly ImageSource TomatoArt = MakeTomatoArt();

        private static ImageSource MakeTomatoArt()
        {
            try
            {
                var greenPath = new GeometryDrawing(
                    new SolidColorBrush(Color.FromRgb(0x05, 0x70, 0x05)), null,
                    Geometry.Parse("M17 15.7L17.7 14.2C18.2 13 19.2 12 20.4 11.5L21.9 10.9C22.4 10.7 22.4 9.9 21.9 9.7L20.4 9C19.2 8.5 18.2 7.5 17.7 6.3L17 4.8C16.9 4.6 16.7 4.4 16.4 4.4C16.1 4.4 15.9 4.6 15.8 4.8L15.1 6.3C14.6 7.5 13.6 8.5 12.4 9L10.9 9.7C10.4 9.9 10.4 10.7 10.9 10.9L12.4 11.5C13.6 12.1 14.6 13 15.1 14.2L15.8 15.7C15.9 16 16.1 16.1 16.4 16.1C16.7 16.1 16.9 16 17 15.7Z"));
                var tomato = new GeometryDrawing(
                    new SolidColorBrush(Color.FromRgb(0xE0, 0x41, 0x3A)), null,
                    Geometry.Parse("M21 13C20.2 13.4 19.5 14 19.2 14.9L18.5 16.4C18.1 17.2 17.3 17.8 16.4 17.8C15.5 17.8 14.7 17.2 14.3 16.4L13.7 14.9C13.3 14 12.7 13.4 11.8 13L10.3 12.4C9.5 12 8.9 11.2 8.9 10.3C8.9 9.4 9.5 8.6 10.3 8.2L11.8 7.5C12.5 7.3 13 6.8 13.3 6.3C12.8 6.2 12.2 6.1 11.6 6.1C5.2 6.1 0 11.3 0 17.7C0 24.2 5.2 29.4 11.6 29.4C18.1 29.4 23.3 24.2 23.3 17.7C23.3 15.9 22.8 14.1 22.1 12.6L21 13Z"));
                var art = new DrawingImage(new DrawingGroup { Children = { greenPath, tomato } });
                art.Freeze();
                return art;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.MakeTomatoArt failed: " + ex.Message);
                return null;
            }
        }

        // The catalog moniker is used from VS 17 on; earlier versions get the WPF art.
        private static bool HasTomato
        {
            get { return VaCodeInspectionsPackage.VsVersion >= 17; }
        }

        internal static ImageMoniker AskIcon
        {
            get { return HasTomato ? TomatoMoniker : KnownMonikers.QuestionMark; }
        }

        internal static ImageSource AskIconArt
        {
            get { return HasTomato ? null : TomatoArt; }
        }

        /// <summary>Wires the PWAsk hooks.</summary>
        public static void Install()
        {
            PWAsk.ShowInfoBar = Show;
            PWAsk.DismissInfoBar = Hide;
        }

        /// <summary>
        /// Set once planting a real CheckBox in the bar failed: from then on the
        /// checkbox is a hyperlink carrying its state, and a click re-renders it.
        /// </summary>
        private static bool _simulateCheckbox;

        /// <summary>What the simulated checkbox hyperlink reads.</summary>
        private static string CheckboxLabel(PWAskCheckbox cb)
        {
            return (cb.Checked ? "[x] " : "[ ] ") + cb.Label;
        }

        /// <summary>
        /// Re-renders the current question, so a flipped Checked state shows.
        /// </summary>
        private static void Rerender()
        {
            if (_currentReq != null)
                Show(_currentReq);
        }

        private static IVsInfoBarUIElement _current;
        private static PWAskRequest _currentReq;

        private const int VSSPROPID_MainWindowInfoBarHost = -9080;

        private static void Show(PWAskRequest req)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("Show");
                Hide(null);

                var host = GetMainWindowInfoBarHost();
                var factory = Package.GetGlobalService(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;

                if (host == null || factory == null || req?.Options == null)
                    return;

                // Options first, checkbox after. The action context is typed so
                // OnActionItemClicked can tell the two kinds apart.
                var actions = new List<IVsInfoBarActionItem>();
                foreach (var option in req.Options)
                    actions.Add(new InfoBarHyperlink(option.Label, option));

                // Only when the fallback is needed: otherwise PlantCheckbox draws a real
                // CheckBox after the bar has loaded.
                if (req.Checkbox != null && _simulateCheckbox)
                {
                    actions.Add(new InfoBarHyperlink(CheckboxLabel(req.Checkbox), req.Checkbox));
                }

                // Without the tomato moniker, a bold "VA" prefix identifies the bar.
                var text = string.IsNullOrEmpty(req.Title)
                    ? req.Message
                    : req.Title + ": " + req.Message;
                var spans = new List<IVsInfoBarTextSpan>();
                if (!HasTomato)
                {
                    spans.Add(new InfoBarTextSpan("VA", true));
                    text = " · " + text;
                }
                spans.Add(new InfoBarTextSpan(text));
                var model = new InfoBarModel(spans, actions, AskIcon, isCloseButtonVisible: false);

                IVsInfoBarUIElement element = factory.CreateInfoBar(model);
                var sink = new EventSink();
                if (element.Advise(sink, out var cookie) == VSConstants.S_OK)
                    sink.Cookie = cookie;

                host.AddInfoBar(element);
                _current = element;
                _currentReq = req;
                PolishAfterLoad(element, req);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.Show failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Post-load touches, deferred until the bar is laid out: the icon is replaced
        /// by the tomato art where needed and sized to the bar's font, and the
        /// question's checkbox is planted.
        /// </summary>
        private static void PolishAfterLoad(IVsInfoBarUIElement element, PWAskRequest req)
        {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                (Action)(() =>
                {
                    if (!ReferenceEquals(element, _current))
                        return; // hidden or replaced meanwhile
                    FrameworkElement bar = null;
                    try { bar = GetBarElement(element); }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.GetBarElement failed: " + ex.Message);
                    }
                    FitIcon(bar, PlantTomato(bar));
                    PlantCheckbox(bar, req);
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // The bar's WPF element, reached through its GetFrameworkElement method by reflection.
        private static FrameworkElement GetBarElement(IVsInfoBarUIElement element)
        {
            var m = element?.GetType().GetMethod(
                "GetFrameworkElement", new Type[] { typeof(object).MakeByRefType() });
            if (m == null)
                return null;
            var args = new object[] { null };
            m.Invoke(element, args);
            return args[0] as FrameworkElement;
        }

        // The first descendant Image of the bar is its icon. Where the catalog moniker
        // is not used, the tomato art is placed in the icon's own cell and the original
        // icon is collapsed.
        private static Image PlantTomato(FrameworkElement bar)
        {
            Image glyph = null;
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("PlantTomato");
                glyph = bar == null ? null : FindDescendant<Image>(bar);
                if (glyph == null || HasTomato || TomatoArt == null)
                    return glyph; // no host / catalog moniker already drawn -- leave the glyph alone
                var grid = FindDescendant<Grid>(bar, g => g.ColumnDefinitions.Count == 3);
                if (grid == null)
                    return glyph; // layout drift: keep VS's glyph rather than draw in the wrong cell
                var art = new Image
                {
                    Source = TomatoArt,
                    Margin = glyph.Margin,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(art, 0);
                grid.Children.Add(art);
                glyph.Visibility = Visibility.Collapsed;
                return art;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.PlantTomato failed: " + ex.Message);
                return glyph;
            }
        }

        // The icon follows the bar's font: font size times line spacing (1.33 when
        // unknown), never below 16.
        private static void FitIcon(FrameworkElement bar, Image icon)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("FitIcon");
                if (icon == null)
                    return;
                var control = bar as Control;
                double lines = (bar as Control)?.FontFamily?.LineSpacing ?? 0;
                if (lines <= 0) lines = 1.33;
                double line = (control?.FontSize ?? 0) * lines;
                icon.Height = icon.Width = Math.Max(16.0, Math.Round(line));
                icon.VerticalAlignment = VerticalAlignment.Center;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.FitIcon failed: " + ex.Message);
            }
        }

        private static T FindDescendant<T>(DependencyObject root, Func<T, bool> match = null) where T : DependencyObject
        {
            if (root is T hit && (match == null || match(hit)))
                return hit;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var found = FindDescendant(VisualTreeHelper.GetChild(root, i), match);
                if (found != null)
                    return found;
            }
            return null;
        }

        // Plants the question's checkbox as a WPF CheckBox in the bar's third column,
        // flipping PWAskCheckbox.Checked directly. Any layout drift falls back to the
        // toggle hyperlink (SimulateInstead).
        private static void PlantCheckbox(FrameworkElement bar, PWAskRequest req)
        {
            var cb = req?.Checkbox;
            if (cb == null || _simulateCheckbox)
                return; // no knob, or this host is known to refuse one
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("PlantCheckbox");
                var grid = bar == null ? null : FindDescendant<Grid>(bar, g => g.ColumnDefinitions.Count == 3);
                if (grid == null)
                {
                    SimulateInstead(req);
                    return;
                }
                var cbox = new CheckBox
                {
                    Content = cb.Label,
                    IsChecked = cb.Checked,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 4, 0),
                };
                cbox.SetResourceReference(FrameworkElement.StyleProperty, VsResourceKeys.CheckBoxStyleKey);
                cbox.Checked += (s, e) => cb.Checked = true;
                cbox.Unchecked += (s, e) => cb.Checked = false;
                Grid.SetColumn(cbox, 2);
                grid.Children.Add(cbox);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("VA: PWInfoBar.PlantCheckbox failed: " + ex.Message);
                SimulateInstead(req);
            }
        }

        // Disables the CheckBox path for good and redraws the current question with
        // the hyperlink fallback -- only if it is still this question on screen.
        private static void SimulateInstead(PWAskRequest req)
        {
            _simulateCheckbox = true;
            if (req != null && !req.Answered && ReferenceEquals(req, _currentReq))
                Show(req);
        }

        private static void Hide(PWAskRequest req)
        {
            try { _current?.Close(); } catch { }
            _current = null;
            _currentReq = null;
        }

        /// <summary>
        /// The main window's own info bar host, read from the IVsShell property
        /// VSSPROPID_MainWindowInfoBarHost.
        /// </summary>
        private static IVsInfoBarHost GetMainWindowInfoBarHost()
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetMainWindowInfoBarHost");

            if (!(Package.GetGlobalService(typeof(SVsShell)) is IVsShell shell))
                return null;

            if (shell.GetProperty(VSSPROPID_MainWindowInfoBarHost, out var pvar) != VSConstants.S_OK)
                return null;

            return pvar as IVsInfoBarHost;
        }

        /// <summary>The bar's event sink: unadvises on close and dispatches clicks.</summary>
        private sealed class EventSink : IVsInfoBarUIEvents
        {
            public uint Cookie;

            public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
            {
                try { infoBarUIElement.Unadvise(Cookie); } catch { }
            }

            public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
            {
                var context = actionItem?.ActionContext;

                // The simulated checkbox: flip it and re-render, the bar stays up.
                if (context is PWAskCheckbox cb)
                {
                    cb.Checked = !cb.Checked;
                    PWInfoBar.Rerender();
                    return;
                }

                // An option: close the bar, then run it.
                var option = context as PWAskOption;
                try { infoBarUIElement.Close(); } catch { }
                option?.OnChosen?.Invoke();
            }
        }
    }
}

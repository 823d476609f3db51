/*
 * Handles mouse input in a WPF text view so that link tags under the pointer can be acted on. A
 * right-click runs the tag's context action, the configured left-click gesture opens its link, and
 * hovering asks the tag's plugin for tooltip text. Tag lookup converts the pointer position into a
 * buffer position and yields at most one tag whose span contains it. Tooltip text is fetched
 * either synchronously on the UI thread or on a new worker thread, depending on plugin flags. Text
 * that reads as XML is parsed as XAML, and other text is wrapped in a styled control; the result
 * goes either to the QuickInfoSourceManager stored in the buffer properties or to the IResultSink.
 * A static field tracks the instance whose view has focus, and closing the view unhooks its
 * handlers and disposes the manager and the tag aggregator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using System.Xml.Schema;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Bound to exactly one text view for its lifetime; the constructor hooks view events, and
    /// OnViewClosed undoes all of them.
    /// </summary>
    internal sealed class SourceLinkMouseProcessor : MouseProcessorBase
    {
        /// <summary>
        /// Receives tooltip content for the non-native display path, together with a tracking span
        /// on the buffer's current snapshot. ReshowMyTooltip calls it.
        /// </summary>
        public interface IResultSink
        {
            void Deliver(ITrackingSpan aSrcSpan, object userVariable);
        }

        readonly IWpfTextView _view;
        ITagAggregator<LinkTag> _linkTagger;
        /// <summary>
        /// Sink that receives tooltip content when the plugin disables the XAML wrapper.
        /// </summary>
        readonly IResultSink _lku;
        /// <summary>
        /// Read lazily from the buffer properties by GetSettings, and disposed and cleared when the
        /// view closes.
        /// </summary>
        QuickInfoSourceManager _plugins;
        /// <summary>
        /// Shared by all instances. Focus gain sets it; focus loss or view close clears it, but
        /// only while it still points at this instance.
        /// </summary>
        static SourceLinkMouseProcessor _activeInstance;
        /// <summary>
        /// Holds one ticket per project key. The ticket's ThreadId names the newest tooltip thread
        /// allowed to deliver, so older threads for the same key drop their results.
        /// </summary>
        readonly Dictionary<object, ThreadTicket> _hoverState = new Dictionary<object, ThreadTicket>();

        public SourceLinkMouseProcessor(IWpfTextView inView, ITagAggregator<LinkTag> inTagger, IResultSink aLku)
        {
            _view = inView;
            _linkTagger = inTagger;
            _lku = aLku;

            _view.MouseHover += OnMouseHover;

            // Make sure we are removed when the editor view is closed. Without this,
            // the tag aggregator seems to stay forever, leaking the SourceLinkMouseProcessor 
            // object, along with anything it references it.
            _view.Closed += OnViewClosed;

            // Track the mouse processor for the currently focused window, so that we 
            // can give commands dynamic scope. This is needed for the case where a 
            // code editor hosts a window with code in it (output and immediate). We 
            // want the inner IWpfTextView to have global scope when it is focused.
            _view.GotAggregateFocus += OnGotFocus;
            _view.LostAggregateFocus += OnLostFocus;
            // Focus events do not fire for a view that already has focus at construction, so that
            // view is recorded now.
            if (_view.HasAggregateFocus)
                _activeInstance = this;
        }

        /// <summary>
        /// Returns the processor of the focused view, or null when no tracked view has focus.
        /// </summary>
        internal static SourceLinkMouseProcessor GetActive()
        {
            return _activeInstance;
        }

        private void OnLostFocus(object sender, EventArgs e)
        {
            // The comparison stops a late focus loss from erasing another view that has already
            // registered itself on focus gain.
            if (_activeInstance == this)
                _activeInstance = null;
        }

        private void OnGotFocus(object sender, EventArgs e)
        {
            _activeInstance = this;
        }

        internal QuickInfoSourceManager GetSettings()
        {
            // A successful lookup is cached. If the property is absent, the out parameter leaves
            // _plugins null, null is returned, and the next call tries again.
            if (_plugins == null)
                if (!_view.TextBuffer.Properties.TryGetProperty(typeof(QuickInfoSourceManager), out _plugins))
                    return null;
            return _plugins;
        }

        public override void PreprocessMouseRightButtonDown(MouseButtonEventArgs e)
        {
            // Do not hold a lock here! 
            // Can cause a deadlock during shutdown!
            ThreadHelper.ThrowIfNotOnUIThread("PreprocessMouseRightButtonDown");

            // Acts only when the feature is enabled and the button is down. The single tag yielded
            // under the pointer handles the click.
            if (OptionsManager.IsEnabled() &&
                e.ButtonState == MouseButtonState.Pressed)
            {
                foreach (var lTagSpan in GetIntersectingTags())
                    if (lTagSpan != null)
                    {
                        var lMarker = lTagSpan.Tag;
                        // The marker sees the mouse event only for the duration of the call; it is
                        // reset to null immediately afterwards.
                        lMarker.SendEvent(e); // ctx menu needs us to find the marker

                        // No exceptions past here!
                        lMarker.ExecuteContext();
                        lMarker.SendEvent(null);

                        // Returning skips the base call, and Handled tells later processors that
                        // the click was consumed.
                        e.Handled = true;
                        return;
                    }
            }
            // Reached when the feature is disabled or no tag lies under the pointer, so normal
            // editor handling continues.
            base.PreprocessMouseRightButtonDown(e);
        }

        /// <summary>
        /// Same event, call and reset sequence as the right-click path, but it opens the link. It
        /// does nothing when no tag is under the pointer.
        /// </summary>
        void OpenLink(MouseButtonEventArgs aMouseEvent)
        {
            // Do not hold a lock here! 
            // Can cause a deadlock during shutdown!
            ThreadHelper.ThrowIfNotOnUIThread("OpenLink");

            foreach (var lTagSpan in GetIntersectingTags())
                if (lTagSpan != null)
                {
                    var lMarker = lTagSpan.Tag;
                    lMarker.SendEvent(aMouseEvent);

                    // No exceptions past here!
                    lMarker.OpenLink();
                    lMarker.SendEvent(null);

                    aMouseEvent.Handled = true;
                    return;
                }
        }

        public override void PreprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("PreprocessMouseLeftButtonDown");

            // A click that is already handled elsewhere never opens a link.
            if (OptionsManager.IsEnabled() &&
                !e.Handled &&
                e.LeftButton == MouseButtonState.Pressed)
                switch (OptionsManager.GetLinkAction())
                {
                    // Unknown option values share the double-click branch. A single click has
                    // ClickCount 1 and falls through to the base handler.
                    case HwMouseAction.DoubleClick:
                    default:
                        if (e.ClickCount == 2)
                        {
                            OpenLink(e);
                            return;
                        }

                        break;
                    case HwMouseAction.CtrlClick:
                        // The modifier test uses exact equality, so Ctrl+Shift+click does not
                        // match the Ctrl-click setting; the same holds for Alt below.
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            OpenLink(e);
                            return;
                        }

                        break;
                    case HwMouseAction.AltClick:
                        if (Keyboard.Modifiers == ModifierKeys.Alt)
                        {
                            OpenLink(e);
                            return;
                        }

                        break;
                }
            base.PreprocessMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Converts a point relative to the visual element into text-rendering coordinates by
        /// adding the viewport offsets. For example, the pointer at (10, 40) with ViewportLeft 100
        /// and ViewportTop 300 becomes (110, 340), which is the space TextViewLines expects.
        /// </summary>
        Point GetOffsetPont(Point point)
        {
            return new Point(point.X + _view.ViewportLeft, point.Y + _view.ViewportTop);
        }

        IEnumerable<IMappingTagSpan<LinkTag>> GetIntersectingTags()
        {
            // Hold off until the editor window is actually visible. This may not be
            // the case if we are restoring edit windows from a previous session which 
            // weren't brought to the foreground.
            if (!OptionsManager.IsEnabled() ||
                _view.IsClosed ||
                _view.TextViewLines == null ||
                ! _view.TextViewLines.IsValid ||
                ! _view.VisualElement.IsVisible) yield break;

            // Avoids a crash introduced with VS 2015 Update 3
            // https://roslyn.codeplex.com/workitem/1508
            if (_linkTagger == null)
                yield break;

            // Reads the live pointer position instead of taking it from event arguments, so every
            // caller shares one lookup.
            var current = Mouse.GetPosition(_view.VisualElement);
            var position = GetOffsetPont(current);
            var line = _view.TextViewLines.GetTextViewLineContainingYCoordinate(position.Y);
            if (line == null) yield break;
            // Null when the X coordinate does not fall on a character of the line; in that case no
            // tag is yielded.
            var buffX = line.GetBufferPositionFromXCoordinate(position.X);
            if (!buffX.HasValue) yield break;
            // Tags are queried over the whole line, but only the first snapshot span of each tag
            // is tested. The first tag that contains the position ends the iterator, so callers
            // receive at most one tag.
            foreach (var lTagSpan in _linkTagger.GetTags(line.ExtentAsMappingSpan))
            {
                var lSpans = lTagSpan.Span.GetSpans(_view.TextSnapshot);
                if (lSpans.Count <= 0) continue;
                var lSpan = lSpans[0];
                // Contains excludes the span end. A span starting at 5 with length 5 matches
                // positions 5 to 9 but not 10.
                if (!lSpan.Contains(buffX.Value)) continue;
                yield return lTagSpan;
                // no need to dispose as we didn't start the enumeration
                yield break; // only 1 marker per pos
            }
        }

        /// <summary>
        /// Unhooks every handler added by the constructor and releases the shared static reference.
        /// Nulling _linkTagger makes later GetIntersectingTags calls yield nothing.
        /// </summary>
        void OnViewClosed(object sender, EventArgs e)
        {
            _view.Closed -= OnViewClosed;
            _view.MouseHover -= OnMouseHover;
            _view.GotAggregateFocus -= OnGotFocus;
            _view.LostAggregateFocus -= OnLostFocus;

            if (_activeInstance == this)
                _activeInstance = null;

            if (_plugins != null)
            {
                _plugins.Dispose();
                _plugins = null;
            }

            if (_linkTagger != null)
            {
                _linkTagger.Dispose();
                _linkTagger = null;
            }
        }

        /// <summary>
        /// Takes the view and position either from MouseHoverEventArgs or from a Tuple of view and
        /// position. Any other argument leaves the sentinel -1 and returns silently. A tooltip also
        /// needs a tag with a link, options with a plugin, and a marker context.
        /// </summary>
        internal void ShowTooltip(IMappingTagSpan<LinkTag> aTagSpan, object mouseHoverOrArgs, bool aEnableMouseHoverFuncs = true)
        {
            LinkTag lMarker;
            MouseHoverEventArgs lMouseEvent = null;
            ITextView lTextView;
            HwLinkOptions lOpts = null;
            int lPostion;

            // Do not hold a lock here! 
            // Can cause a deadlock during shutdown!
            ThreadHelper.ThrowIfNotOnUIThread("GetAndShowTooltip");

            if (!OptionsManager.IsEnabled()) return;

            lTextView = null;
            lPostion = -1;
            lMouseEvent = mouseHoverOrArgs as MouseHoverEventArgs;
            if (lMouseEvent != null)
            {
                lTextView = lMouseEvent.View;
                lPostion = lMouseEvent.Position;
            }
            else
            {
                var lTuple = mouseHoverOrArgs as Tuple<ITextView, int>;
                if (lTuple != null)
                {
                    lTextView = lTuple.Item1;
                    lPostion = lTuple.Item2;
                }
            }

            // lPostion still -1 means neither accepted argument form was supplied.
            if (aTagSpan == null || aTagSpan.Tag == null || lTextView == null || lPostion == -1)
                return;

            lMarker = aTagSpan.Tag;
            if (lMarker.GetLink() == null)
                return;

            lOpts = lMarker.GetOptions();
            if (lOpts != null && lOpts.Plugin != null)
            {
                var lContext = lMarker.GetMarkerContext();
                if (lContext != null)
                {
                    PluginFlags lFlags;
                    object key;

                    lFlags = lMarker.GetPluginFlags();
                    key = lMarker.GetLink().GetProjectKey();
                    // With RunsOnMainThread, the plugin is called synchronously on the UI thread.
                    // Any exception is logged, and the marker event is always reset.
                    if (lFlags.HasFlag(PluginFlags.RunsOnMainThread))
                    {
                        var lResult = null as string;
                        try
                        {
                            lMarker.SendEvent(lMouseEvent);
                            lResult = lOpts.GetTooltip(lContext);

                            OptionsManager.Trace(lResult, false);
                            // No tooltip getter is supplied, so the native path passes a null
                            // pop-up client.
                            OnToolTipResults(key, lResult, null, lOpts, lFlags, aTagSpan.Span, lPostion, lTextView, aEnableMouseHoverFuncs);

                        }
                        catch (Exception ex)
                        {
                            LinkUtilities.LogException(ex, false);
                        }
                        finally
                        {
                            lMarker.SendEvent(null);
                        }
                    }
                    else
                    {
                        // The worker path returns without a tooltip when the calling thread has no
                        // synchronization context.
                        if (SynchronizationContext.Current == null) return;

                        ThreadTicket lHoverState;
                        // The ticket is created once per project key and reused, so all hovers
                        // over the same key share one lock object.
                        if (!_hoverState.TryGetValue(key, out lHoverState))
                            _hoverState[key] = lHoverState = new ThreadTicket();

                        // This tooltip thread will be long gone by the time the user moves to another maker much less another file.
                        // However we should still watch for this because we will block when we lock lHoverState.
                        var lTooltipThread = new Thread(() =>
                        {
                            // The worker first checks that it is still the newest thread for the
                            // key; a later hover that overwrote ThreadId makes it quit before
                            // calling the plugin.
                            try
                            {
                                lock (lHoverState)
                                {
                                    if (lHoverState.ThreadId != Thread.CurrentThread.ManagedThreadId)
                                        return;
                                }

                                var lResult = null as string;
                                // The plugin call runs under the ticket lock, so at most one call
                                // per key runs at a time. In the tuple case lMouseEvent is null,
                                // so the marker receives null here.
                                lock (lHoverState)
                                {
                                    try
                                    {
                                        lMarker.SendEvent(lMouseEvent);
                                        lResult = lOpts.GetTooltip(lContext);
                                    }
                                    finally
                                    {
                                        lMarker.SendEvent(null);
                                    }
                                }

                                // An empty result shows nothing and skips the switch to the UI
                                // thread.
                                if (string.IsNullOrEmpty(lResult)) return;

                                // Checked again after the possibly slow plugin call, because a
                                // newer hover may have started meanwhile.
                                lock (lHoverState)
                                {
                                    if (lHoverState.ThreadId != Thread.CurrentThread.ManagedThreadId)
                                        return;
                                }
                                // Run blocks this worker until the result has been handled on the
                                // UI thread.
                                ThreadHelper.JoinableTaskFactory.Run(async () =>
                                    {
                                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                        OptionsManager.Trace(lResult, false);
                                        OnToolTipResults(key, lResult, null, lOpts, lFlags, aTagSpan.Span, lPostion, lTextView, aEnableMouseHoverFuncs);
                                    });
                            }
                            catch (ThreadAbortException)
                            {
                            }
                            catch (Exception ex)
                            {
                                LinkUtilities.LogException(ex, false);
                            }
                        });

                        // ThreadId is written under the lock before Start, so the new thread's
                        // first check sees its own id. Example: a hover starts thread 12, and a
                        // second hover on the same key starts thread 15; the ticket then holds 15,
                        // and thread 12 returns at its next check.
                        lock (lHoverState)
                            lHoverState.ThreadId = lTooltipThread.ManagedThreadId;
                        lTooltipThread.Start();

                    }
                }
            }
        }

        /// <summary>
        /// GetIntersectingTags yields at most one tag, so ShowTooltip runs at most once per hover.
        /// </summary>
        internal void OnMouseHover(object sender, MouseHoverEventArgs e)
        {
            // Do not hold a lock here! 
            // Can cause a deadlock during shutdown!
            ThreadHelper.ThrowIfNotOnUIThread("OnTextViewMouseHover");

            if (!OptionsManager.IsEnabled()) return;

            foreach (var lTagSpan in GetIntersectingTags())
            {
                if (lTagSpan == null) return;

                if (lTagSpan.Tag == null) return;

                ShowTooltip(lTagSpan, e, true);
            }
        }

        /// <summary>
        /// Decides whether tooltip text is treated as XAML. Plain text such as Hello makes the
        /// reader throw, which returns false. The loop stops after the first node, so only the
        /// start of the text is checked and a later syntax error is caught only by ParseXaml.
        /// </summary>
        bool IsValidXML(string str)
        {
            bool lValid = true;
            try
            {
                using (TextReader tr = new StringReader(str))
                {
                    XmlReaderSettings lSettings = new XmlReaderSettings();
                    lSettings.ValidationType = ValidationType.Schema;
                    lSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                    // With no resolver, no external schemas or entities are fetched.
                    lSettings.XmlResolver = null;
                    // An error-level validation event sets false; a warning sets true again.
                    lSettings.ValidationEventHandler += (o, e) => { lValid = e.Severity != XmlSeverityType.Warning; };

                    using (var reader = System.Xml.XmlReader.Create(tr, lSettings))
                    {
                        while (reader.Read() && lValid)
                        {
                            if (reader.NodeType != XmlNodeType.None)
                                break;
                        }
                    }
                }
            }
            catch
            {
                lValid = false;
            }

            return lValid;
        }

        /// <summary>
        /// Returns null on failure after reporting the exception through the options, if any.
        /// </summary>
        object ParseXaml(string aXamlStr, HwLinkOptions lOpts)
        {
            object lContent = null;
            try
            {
                lContent = XamlReader.Parse(aXamlStr);
            }
            catch (Exception exp)
            {
                lOpts?.ReportPluginError("Plugin \"{0}\" returned invalid XAML", exp);
            }

            return lContent;
        }

        /// <summary>
        /// Selects the tooltip content. XML text is parsed as XAML: a FlowDocument goes into a
        /// scroll viewer, and any other object is wrapped by CreateControl. Non-XML text is wrapped
        /// as a string. The absence of DisableXamlWrapper selects both the native styling and the
        /// QuickInfo display path.
        /// </summary>
        void OnToolTipResults(object aProjHash, string tooltip, Func<object> tooltipGetter, HwLinkOptions aOpts, PluginFlags pflags, IMappingSpan span, int offset,
            ITextView aView, bool aEnableMouseFuncs = true)
        {
            if (!OptionsManager.IsEnabled()) return;

            if (string.IsNullOrEmpty(tooltip))
                return;

            object lContent = null;

            bool lWrap = !pflags.HasFlag(PluginFlags.DisableXamlWrapper);
            bool lBorder = !pflags.HasFlag(PluginFlags.DisableBorder);

            string lTooltipAsString = tooltip;
            if (IsValidXML(lTooltipAsString))
            {
                lContent = ParseXaml(lTooltipAsString, aOpts);
                // Text that looks like XML but fails XAML parsing shows nothing; there is no
                // fallback to the raw text.
                if (lContent == null)
                    return;
            }

            if (lContent is FlowDocument lDocument)
            {
                lContent = CreateFlowDocumentControl(lDocument, lBorder, lWrap);
            }
            else
            {
                lContent = CreateControl(lContent ?? lTooltipAsString, lBorder, lWrap);
            }
            if (lContent != null)
            {
                // lWrap is passed as the native flag, so the wrapper setting also picks QuickInfo
                // over the result sink.
                DisplayToolitip(aProjHash, lWrap, lContent, tooltipGetter, span, offset, aView, aEnableMouseFuncs);
            }
        }

        /// <summary>
        /// With aNative, the control has no background, no border and no padding. With only
        /// aAddBorder, it uses Visual Studio theme brushes, a 1-pixel border and 7 pixels of
        /// padding. With neither, it uses a white-to-grey gradient and a gray border. Returns null
        /// after logging if building the control throws.
        /// </summary>
        UIElement CreateControl(object item, bool aAddBorder, bool aNative)
        {
            try
            {
                const int cMargin = 0;
                var lTextblock = new ContentControl
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Content = item,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                };

                if (item is TextBlock lTb)
                {
                    // A wrapping TextBlock is capped at 500 pixels so that it wraps instead of
                    // growing as wide as its text.
                    if (lTb.TextWrapping != TextWrapping.NoWrap)
                       lTextblock.MaxWidth = 500;
                }

                var lBorder = new Border
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = lTextblock,
                    BorderThickness = new Thickness(1),

                    Padding = new Thickness(aNative ? cMargin : cMargin + 7),
                    Margin = new Thickness(0),
                };

                if (aAddBorder || aNative)
                {
                    lBorder.Background = aNative ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBackgroundGradientBeginKey) as Brush;
                    lBorder.BorderBrush = aNative ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBorderKey) as Brush;
                    lBorder.BorderThickness = new Thickness(!aNative ? 1 : 0);

                    lTextblock.Background = lBorder.Background;
                    lTextblock.Foreground = Application.Current.FindResource(VsBrushes.CommandBarTextActiveKey) as Brush;
                    // Setting the attached foreground properties lets nested text elements inherit
                    // the colour.
                    TextElement.SetForeground(lTextblock, lTextblock.Foreground);
                    TextBlock.SetForeground(lTextblock, lTextblock.Foreground);
                }
                else
                {
                    var c1 = Colors.White;
                    var c2 = Colors.LightGray;
                    // Every channel of the LightGray copy is overwritten, so c2 is the fixed
                    // colour (228, 229, 240).
                    c2.A = 255; c2.R = 228; c2.G = 229; c2.B = 240;
                    // An angle of 90 runs the gradient from top to bottom.
                    lBorder.Background = (lTextblock.Background = new LinearGradientBrush(c1, c2, 90.0)) as LinearGradientBrush;
                    lBorder.BorderBrush = new SolidColorBrush(Colors.Gray);
                    lBorder.BorderThickness = new Thickness(1);

                    lTextblock.Background = lBorder.Background;
                    lTextblock.Foreground = new SolidColorBrush(Colors.Black);
                    TextElement.SetForeground(lTextblock, lTextblock.Foreground);
                    TextBlock.SetForeground(lTextblock, lTextblock.Foreground);
                }

                return lBorder;
            }
            catch (Exception lE)
            {
                LinkUtilities.LogException(lE, true);
            }
            return null;
        }
        /// <summary>
        /// Changes the passed document in place by setting its padding, font, size and colours,
        /// then hosts it in a scroll viewer that shows a vertical scrollbar only when needed. A
        /// border brush is set only in the non-native case.
        /// </summary>
        FlowDocumentScrollViewer CreateFlowDocumentControl(FlowDocument aDocument, bool aAddBorder, bool aNative)
        {
            const int cMargin = 0;

            aDocument.PagePadding = new Thickness(aNative ? cMargin : cMargin + 7);
            aDocument.FontFamily = new FontFamily("Segoe UI");
            aDocument.FontSize = 12;

            if (aAddBorder || aNative)
            {
                aDocument.Foreground = Application.Current.FindResource(VsBrushes.CommandBarTextActiveKey) as Brush;
                aDocument.Background = aNative ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBackgroundGradientBeginKey) as Brush;
            }
            else
            {
                aDocument.Foreground = new SolidColorBrush(Colors.Black);
                var c1 = Colors.White;
                var c2 = Colors.LightGray;
                c2.A = 255; c2.R = 228; c2.G = 229; c2.B = 240;
                aDocument.Background = new LinearGradientBrush(c1, c2, 90.0);
            }

            var lResult = new FlowDocumentScrollViewer();
            lResult.Document = aDocument;
            lResult.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            lResult.BorderThickness = new Thickness(!aNative ? 1 : 0);
            if (!aNative)
            {
                if (aAddBorder)
                    lResult.BorderBrush = Application.Current.FindResource(VsBrushes.CommandBarMenuBorderKey) as Brush;
                else
                    lResult.BorderBrush = new SolidColorBrush(Colors.Gray);
            }
            lResult.Background = aDocument.Background;

            return lResult;
        }

        /// <summary>
        /// Native content goes to QuickInfo and other content goes to the result sink. The getter,
        /// if given, is invoked here to produce the pop-up client.
        /// </summary>
        void DisplayToolitip(object aProjHash, bool aNative, object content, Func<object> tooltipGetter, IMappingSpan span, int offset, ITextView aView, bool aEnableMouseFuncs = true)
        {
            if ( aNative)
            {
                ShowNativeTooltip(aProjHash, content, tooltipGetter != null ? tooltipGetter.Invoke() : null, span, offset, aView, aEnableMouseFuncs);
            }
            else
            {
                ReshowMyTooltip(content, span, aView);
            }
        }

        /// <summary>
        /// Maps the tag span onto the current snapshot and uses only its first span. The Positive
        /// tracking point stays after text inserted exactly at the position, and the EdgeInclusive
        /// span grows with edits at its edges. Nothing is shown when GetSettings returns null.
        /// </summary>
        void ShowNativeTooltip(object aProjHash, object content, object aPopUpClient, IMappingSpan span, int aPosition, ITextView aView, bool aEnableMouseHoverFuncs = true)
        {
            if (!OptionsManager.IsEnabled()) return;

            try
            {
                // Any exception here will crash Visual Studio on the main thread.
                // An async call throws an exception unobserved.
                var lSnapshot = aView.TextBuffer.CurrentSnapshot;
                // Get the Md span and pop-up location in the text buffer's current snapshot
                var lSnapshotSpans = span.GetSpans(lSnapshot);
                // A tag span that no longer maps into the current snapshot shows nothing.
                if (lSnapshotSpans.Count == 0) return;
                var lPopUpTrackPointAtCharPos = lSnapshot.CreateTrackingPoint(aPosition, PointTrackingMode.Positive);
                var lPopUpBufferSpan = lSnapshot.CreateTrackingSpan(lSnapshotSpans[0].Span, SpanTrackingMode.EdgeInclusive);
                GetSettings()?.ShowQuickInfo(aProjHash, content, aPopUpClient, lPopUpTrackPointAtCharPos, lPopUpBufferSpan,
                        aView, aEnableMouseHoverFuncs);
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }
        }

        /// <summary>
        /// Uses the same snapshot mapping as the native path, but hands the content and span to the
        /// result sink.
        /// </summary>
        void ReshowMyTooltip(object content, IMappingSpan span, ITextView aView)
        {
            try
            {
                // Any exception here will crash Visual Studio on the main thread.
                // An async call throws an exception unobserved.
                var lSnapshot = aView.TextBuffer.CurrentSnapshot;
                // Get the Md span and pop-up location in the text buffer's current snapshot
                var lSnapshotSpans = span.GetSpans(lSnapshot);
                if (lSnapshotSpans.Count == 0) return;
                var lPopUpBufferSpan = lSnapshot.CreateTrackingSpan(lSnapshotSpans[0].Span, SpanTrackingMode.EdgeInclusive);
                _lku.Deliver(lPopUpBufferSpan, content);
            }
            catch (Exception lE)
            {
                LinkUtilities.LogException(lE, true);
            }
        }

        /// <summary>
        /// A reference type, so one instance serves both as the lock object and as the shared slot.
        /// The UI thread writes ThreadId, and workers read it, always under the lock.
        /// </summary>
        private class ThreadTicket
        {
            public int ThreadId;
        }
    }

    #region MarkerFormatDefinition
    /// <summary>
    /// Defines an editor format for source link markers with a green foreground
    /// and no background.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("MarkerFormatDefinition/VASourceLinks")]
    [UserVisible(true)]
    internal sealed class SourceLinkMarkerFormat : MarkerFormatDefinition
    {
        /// <summary>
        /// Sets the format shown in the editor's font and colour settings: a green foreground, no
        /// background and z-order 5.
        /// </summary>
        public SourceLinkMarkerFormat()
        {
            DisplayName = "VA Source Links Marker";
            ZOrder = 5;
            BackgroundColor = null;
            ForegroundColor = Colors.Green;
        }
    }
    #endregion //MarkerFormatDefinition
}

/*
 * Detects mouse gestures over link tags in a text editor view and shows plugin-generated tooltips
 * for the link under the cursor. Each mouse handler resolves the tag under the pointer through
 * GetMappings, which maps the mouse position to a buffer position and returns at most the first
 * link tag covering it. Hovers go through ResolveAndShow, which asks the link's plugin for tooltip
 * text either on the UI thread or on a worker thread, then posts the result back to the UI thread.
 * ShowFormattedTooltip wraps that text as XAML or plain content with themed styling, and
 * ShowTooltip sends it either to the cached quick info host or to the injected presenter. A static
 * field records which instance's view last had focus.
 */
namespace DradaVia.SourceLinks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Xml;
    using System.Xml.Schema;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Formatting;
    using Microsoft.VisualStudio.Text.Tagging;
    using VaSourceLinksPluginApi;

    // ##### MouseProcessor

    internal sealed class SourceLinkMouseProcessor : MouseProcessorBase
    {
        /// <summary>
        /// The view this processor is attached to; every mouse position and text snapshot is read
        /// from it.
        /// </summary>
        private readonly IWpfTextView m_textView;
        /// <summary>
        /// Supplies the link tags for a line; disposed and set to null when the view closes, after
        /// which GetMappings yields nothing.
        /// </summary>
        private ITagAggregator<LinkTag> m_hwTagAggregator;
        /// <summary>
        /// Receives tooltips that are not merged into quick info.
        /// </summary>
        private readonly ILinkPresenter m_tooltipProvider;
        /// <summary>
        /// Filled lazily by GetCachedHost from the buffer's property bag and disposed on close.
        /// </summary>
        private SourceLinkQuickInfo m_hwLinkTooltipDataProvider;

        /// <summary>
        /// Shared across all views, so at most one instance is reported as active at a time.
        /// </summary>
        private static SourceLinkMouseProcessor m_lastFocusedInstance;

        /// <summary>
        /// One guard object per link key, so hovers over the same link share a lock and the newest
        /// worker for that link wins.
        /// </summary>
        private Dictionary<object, ThreadOwner> m_threadOwners = new Dictionary<object, ThreadOwner>();

        /// <summary>
        /// Subscribes to hover, close and focus events; OnClosed removes each of these
        /// subscriptions again, so any event added here must also be removed there.
        /// </summary>
        public SourceLinkMouseProcessor(IWpfTextView textView, ITagAggregator<LinkTag> aggregator,
                                ILinkPresenter tooltipProvider)
        {
            m_textView = textView;
            m_hwTagAggregator = aggregator;
            m_tooltipProvider = tooltipProvider;

            
            // Track new hover events
            textView.MouseHover += this.OnMouseHover;

            // Track other events to clean up
            textView.Closed += this.OnClosed;
            textView.GotAggregateFocus += OnGotAggregateFocus;
            textView.LostAggregateFocus += OnLostAggregateFocus;

            // A view that already has focus when it is created raises no GotAggregateFocus event,
            // so it is recorded here directly.
            if (textView.HasAggregateFocus)
                m_lastFocusedInstance = this;
        }

        /// <summary>
        /// Returns null if no tracked view has focus, for example after the focused view lost focus
        /// or closed.
        /// </summary>
        internal static SourceLinkMouseProcessor GetActive()
        {
            return m_lastFocusedInstance;
        }

        /// <summary>
        /// Clears the static only when it still points to this instance, so a focus change that
        /// already moved it to another view is left alone.
        /// </summary>
        private void OnLostAggregateFocus(object sender, EventArgs e)
        {
            if (ReferenceEquals(m_lastFocusedInstance, this))
                m_lastFocusedInstance = null;
        }

        private void OnGotAggregateFocus(object sender, EventArgs e)
        {
            m_lastFocusedInstance = this;
        }

        /// <summary>
        /// Returns the quick info host stored in the buffer's properties under the
        /// SourceLinkQuickInfo type, or null if none is stored yet.
        /// </summary>
        internal SourceLinkQuickInfo GetCachedHost()
        {
            if (m_hwLinkTooltipDataProvider != null)
                return m_hwLinkTooltipDataProvider;

            // If null we assume tooltip data provider was not initialized first call (but cause some early calls might come first we
            // keep checking for the provider until initialized).
            m_textView.TextBuffer.Properties.TryGetProperty(typeof(SourceLinkQuickInfo), out m_hwLinkTooltipDataProvider);

            return m_hwLinkTooltipDataProvider;
        }

        /// <summary>
        /// Right-click on a link runs its plugin instead of opening it, and marks the event handled
        /// so the base handler is skipped.
        /// </summary>
        public override void PreprocessMouseRightButtonDown(MouseButtonEventArgs e)
        {
            if (SourceLinkManager.IsEnabled() && e.ButtonState == MouseButtonState.Pressed)
            {
                foreach (IMappingTagSpan<LinkTag> mapping in GetMappings())
                {
                    if (mapping != null)
                    {
                        LinkTag tag = mapping.Tag;

                        // The mouse event is handed to the tag for the plugin call only and is
                        // cleared straight after, so later calls on the tag do not see a stale
                        // event.
                        tag.ProcessKey(e);
                        tag.RunPlugin();
                        tag.ProcessKey(null);

                        e.Handled = true;
                        return;
                    }
                }
            }

            base.PreprocessMouseRightButtonDown(e);
        }

        /// <summary>
        /// Opens the link under the cursor, if any, and marks the event handled; with no link under
        /// the cursor the event is left untouched.
        /// </summary>
        private void TriggerGotoLinkOnEvent(MouseButtonEventArgs e)
        {
            foreach (IMappingTagSpan<LinkTag> mapping in GetMappings())
            {
                if (mapping != null)
                {
                    LinkTag tag = mapping.Tag;

                    tag.ProcessKey(e);
                    tag.OpenLink();
                    tag.ProcessKey(null);

                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the link when the click matches the configured gesture; events that another
        /// handler already marked as handled are ignored.
        /// </summary>
        public override void PreprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (SourceLinkManager.IsEnabled() && !e.Handled)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    switch (SourceLinkManager.GetMouseAction())
                    {
                        // Any mouse action value without its own case falls back to the
                        // double-click rule.
                        case HwMouseAction.DoubleClick:
                        default:
                            if (e.ClickCount == 2)
                            {
                                TriggerGotoLinkOnEvent(e);
                                return;
                            }

                            break;

                        case HwMouseAction.CtrlClick:
                            // The modifier check is exact, so Ctrl+Shift+click does not match the
                            // Ctrl-click setting.
                            if (Keyboard.Modifiers == ModifierKeys.Control)
                            {
                                TriggerGotoLinkOnEvent(e);
                                return;
                            }
                            break;

                        case HwMouseAction.AltClick:
                            if (Keyboard.Modifiers == ModifierKeys.Alt)
                            {
                                TriggerGotoLinkOnEvent(e);
                                return;
                            }
                            break;
                    }

                }
            }

            base.PreprocessMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Mouse.GetPosition is relative to the visual element, while TextViewLines uses view
        /// coordinates; for example a point at (10, 20) with ViewportLeft 100 and ViewportTop 300
        /// becomes (110, 320).
        /// </summary>
        private Point ToViewSpace(Point p)
        {
            return new Point(p.X + m_textView.ViewportLeft, p.Y + m_textView.ViewportTop);
        }

        /// <summary>
        /// Lazy iterator that yields at most one tag: the first one on the hovered line whose span
        /// contains the mouse's buffer position. It yields nothing when the feature is off, the
        /// view is closed, hidden or its layout is invalid, or the pointer is past the last line or
        /// outside the line's text.
        /// </summary>
        private IEnumerable<IMappingTagSpan<LinkTag>> GetMappings()
        {
            if (!SourceLinkManager.IsEnabled())
                yield break;

            if (m_textView.IsClosed || m_textView.TextViewLines == null || !m_textView.TextViewLines.IsValid || !m_textView.VisualElement.IsVisible)
                yield break;

            if (m_hwTagAggregator == null)
                yield break;

            // get mouse position
            Point p = Mouse.GetPosition(m_textView.VisualElement);
            p = ToViewSpace(p);
            ITextViewLine line = m_textView.TextViewLines.GetTextViewLineContainingYCoordinate(p.Y);
            if (line == null)
                yield break;

            // translate mouse cursor (X,Y) to IntelliSense (line, pos)
            SnapshotPoint? pos = line.GetBufferPositionFromXCoordinate(p.X);

            // GetBufferPositionFromXCoordinate gives null when X lies outside the characters of
            // the line.
            if (!pos.HasValue)
                yield break;

            foreach (IMappingTagSpan<LinkTag> mapping in m_hwTagAggregator.GetTags(line.ExtentAsMappingSpan))
            {
                // Check whether our mouse position is within SnapshotSpan.
                NormalizedSnapshotSpanCollection spans = mapping.Span.GetSpans(m_textView.TextSnapshot);

                if (spans.Count <= 0)
                    continue;

                // Only the first span of a tag is tested, so a tag that maps to several pieces is
                // found only within its first piece.
                SnapshotSpan intersect = spans[0];

                if (!intersect.Contains(pos.Value))
                    continue;

                // Return only the first tag matched.
                yield return mapping;
                break;
            }
        }

        /// <summary>
        /// Undoes every subscription made in the constructor and releases the host and aggregator,
        /// so nothing keeps this closed view alive.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            m_textView.Closed -= this.OnClosed;
            m_textView.MouseHover -= this.OnMouseHover;
            m_textView.GotAggregateFocus -= OnGotAggregateFocus;
            m_textView.LostAggregateFocus -= OnLostAggregateFocus;

            if (ReferenceEquals(m_lastFocusedInstance, this))
                m_lastFocusedInstance = null;

            if (m_hwLinkTooltipDataProvider != null)
            {
                m_hwLinkTooltipDataProvider.Dispose();
                m_hwLinkTooltipDataProvider = null;
            }

            if (m_hwTagAggregator != null)
            {
                m_hwTagAggregator.Dispose();
                m_hwTagAggregator = null;
            }
        }

        /// <summary>
        /// Fetches the plugin tooltip for one tag and shows it. args may be MouseHoverEventArgs or
        /// a Tuple of view and position; any other type, or a null tag, link, options, plugin or
        /// marker context, returns without showing anything. With a tuple, hoverArgs stays null, so
        /// the plugin call sees a null mouse event.
        /// </summary>
        internal void ResolveAndShow(IMappingTagSpan<LinkTag> tagSpan, object args, bool showOnFailure = true)
        {
            if (!SourceLinkManager.IsEnabled())
                return;

            ITextView view = null;
            int position = -1;
            MouseHoverEventArgs hoverArgs = args as MouseHoverEventArgs;

            if (hoverArgs != null)
            {
                view = hoverArgs.View;
                position = hoverArgs.Position;
            }
            else
            {
                Tuple<ITextView, int> viewAndPosition = args as Tuple<ITextView, int>;

                if (viewAndPosition != null)
                {
                    view = viewAndPosition.Item1;
                    position = viewAndPosition.Item2;
                }
            }

            if (tagSpan == null || tagSpan.Tag == null || view == null || position == -1)
                return;

            LinkTag tag = tagSpan.Tag;

            if (tag.GetLink() == null)
                return;

            HwLinkOptions options = tag.GetLinkOptions();

            if (options == null || options.Plugin == null)
                return;

            MarkerContext markerContext = tag.GetMarkerContext();

            if (markerContext == null)
                return;

            PluginFlags flags = tag.GetPluginFlags();
            object linkKey = tag.GetLink().LinkIndex();

            // Plugins flagged for the UI thread are called synchronously here, and any exception
            // is logged instead of being thrown into the hover handler.
            if (flags.HasFlag(PluginFlags.GetTooltipInUIThread))
            {
                try
                {
                    tag.ProcessKey(hoverArgs);
                    string tooltip = options.GetPluginTooltip(markerContext);
                    SourceLinkManager.WriteTestLog(tooltip, false);
                    ShowFormattedTooltip(linkKey, tooltip, null, options, flags, tagSpan.Span, position, view, showOnFailure);
                }
                catch (Exception ex)
                {
                    SourceLinkUtil.LogException(ex, false);
                }
                finally
                {
                    tag.ProcessKey(null);
                }

                return;
            }

            // The UI context is captured on the calling thread so the worker can post its result
            // back; without one, asynchronous tooltips are skipped entirely.
            SynchronizationContext uiContext = SynchronizationContext.Current;

            if (uiContext == null)
                return;

            ThreadOwner threadGuard;

            if (!m_threadOwners.TryGetValue(linkKey, out threadGuard))
            {
                threadGuard = new ThreadOwner();
                m_threadOwners[linkKey] = threadGuard;
            }

            // The worker checks twice whether it is still the newest request for this link, once
            // before the plugin call and once after it. A newer hover overwrites OwnerThreadId, so
            // a slower older worker drops its result instead of showing an outdated tooltip.
            Thread worker = new Thread(() =>
            {
                try
                {
                    string tooltip = null;

                    lock (threadGuard)
                    {
                        if (threadGuard.OwnerThreadId != Thread.CurrentThread.ManagedThreadId)
                            return;
                    }

                    // The plugin call runs under the guard lock, so calls for the same link key
                    // never run at the same time.
                    lock (threadGuard)
                    {
                        try
                        {
                            tag.ProcessKey(hoverArgs);
                            tooltip = options.GetPluginTooltip(markerContext);
                        }
                        finally
                        {
                            tag.ProcessKey(null);
                        }
                    }

                    // An empty result shows nothing and posts nothing to the UI thread.
                    if (string.IsNullOrEmpty(tooltip))
                        return;

                    lock (threadGuard)
                    {
                        if (threadGuard.OwnerThreadId != Thread.CurrentThread.ManagedThreadId)
                            return;
                    }

                    // Tooltip building creates WPF elements, so it must run on the UI thread
                    // through the captured context.
                    uiContext.Post(state =>
                    {
                        SourceLinkManager.WriteTestLog(tooltip, false);
                        ShowFormattedTooltip(linkKey, tooltip, null, options, flags, tagSpan.Span, position, view, showOnFailure);
                    }, null);
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    SourceLinkUtil.LogException(ex, false);
                }
            });

            // The owner id is set before Start, so the new worker's first check already sees its
            // own id and any older worker for this key sees a different one.
            lock (threadGuard)
            {
                threadGuard.OwnerThreadId = worker.ManagedThreadId;
            }

            worker.Start();
        }

        /// <summary>
        /// Hover handler: passes the single tag under the cursor to ResolveAndShow, allowing a
        /// tooltip even when resolution fails.
        /// </summary>
        internal void OnMouseHover(object sender, MouseHoverEventArgs e)
        {
            if (!SourceLinkManager.IsEnabled())
                return;

            foreach (IMappingTagSpan<LinkTag> mapping in GetMappings())
            {
                if (mapping == null)
                    return;

                if (mapping.Tag == null)
                    return;

                ResolveAndShow(mapping, e, true);
            }
        }

        /// <summary>
        /// Decides whether the tooltip string should be treated as markup. Any reader exception,
        /// including text that is not well formed, counts as not valid, and external resources are
        /// not resolved because XmlResolver is null.
        /// </summary>
        private bool isValidXml(string str)
        {
            bool isValid = true;

            try
            {
                using (TextReader textReader = new StringReader(str))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.Schema;
                    settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                    settings.XmlResolver = null;
                    settings.ValidationEventHandler += (sender, args) => isValid = args.Severity != XmlSeverityType.Warning;

                    using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
                    {
                        // Reading stops at the first node whose type is not None, so only the
                        // start of the document is checked.
                        while (xmlReader.Read() & isValid)
                        {
                            if (xmlReader.NodeType != XmlNodeType.None)
                                break;
                        }
                    }
                }
            }
            catch
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Returns null when parsing fails, after reporting the error through the plugin's options
        /// when options are present.
        /// </summary>
        private object parseXaml(string str, HwLinkOptions options)
        {
            object xaml = null;

            try
            {
                xaml = XamlReader.Parse(str);
            }
            catch (Exception ex)
            {
                options?.ReportPluginError("Plugin \"{0}\" returned invalid XAML", ex);
            }

            return xaml;
        }

        /// <summary>
        /// Turns plugin text into a tooltip element and shows it. Text that reads as XML must parse
        /// as XAML or nothing is shown; other text is shown as a plain string. A FlowDocument
        /// result gets a scroll viewer, while any other parsed object or string gets a bordered
        /// content control.
        /// </summary>
        private void ShowFormattedTooltip(object linkKey, string str, Func<object> dataCallback, HwLinkOptions options, PluginFlags flags,
                                          IMappingSpan mapSpan, int position, ITextView view, bool showOnFailure = true)
        {
            if (!SourceLinkManager.IsEnabled())
                return;

            if (string.IsNullOrEmpty(str))
                return;

            object xml = null;

            if(isValidXml(str))
            {
                xml = parseXaml(str, options);

                if(xml == null)
                    return;
            }

            // Unless merging is disabled, the tooltip goes to the quick info host, and text-block
            // mode drops the outer padding, border and background.
            bool usingTextBlock = !flags.HasFlag(PluginFlags.DisableQuickInfoMerging);
            bool useVisualStudioSkin = !flags.HasFlag(PluginFlags.DisableTooltipTheming);

            if (xml is FlowDocument)
            {
                xml = InitFlowDocument(xml as FlowDocument, useVisualStudioSkin, usingTextBlock);
            }
            else
            {
                xml = InitTextBlock(xml ?? str, useVisualStudioSkin, usingTextBlock);
            }

            // InitTextBlock returns null after logging an exception, in which case nothing is
            // shown.
            if (xml != null)
            {
                ShowTooltip(linkKey, usingTextBlock, xml, dataCallback, mapSpan, position, view, showOnFailure);
            }
        }

        /// <summary> Creates the bordered control that acts as the tooltip window root element. </summary>
        /// <param name="content"> Tooltip content. Can be a TextBlock or a plain string.</param>
        /// <param name="vsTheme"> True to use Visual Studio color schema. </param>
        /// <param name="textBlockMode"> True when the tooltip is shown as quick info. </param>
        private UIElement InitTextBlock(object content, bool vsTheme, bool textBlockMode)
        {
            try
            {
                ContentControl opBoxContent = new ContentControl
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Content = content,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0)
                };

                // Set tooltip max width when we are using a TextBlock. Need this so the 
                // tooltip don't cover the whole thing... Easy TextBlock wrapping trick :)
                //
                // Normally the FlowDocument control sort out the issue itself (in case you need to mofify it at any point).
                TextBlock opBoxTextBlock = content as TextBlock;

                // Only wrapping TextBlocks are capped at 500 wide; content that does not wrap
                // keeps its natural width.
                if (opBoxTextBlock != null && opBoxTextBlock.TextWrapping != TextWrapping.NoWrap)
                {
                    opBoxContent.MaxWidth = 500;
                }

                Border opBoxBorder = new Border()
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = opBoxContent,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(textBlockMode ? 0 : 7),
                    Margin = new Thickness(0)
                };

                // Text-block mode takes the themed branch even when theming is disabled, so merged
                // quick info always uses the editor's text colour.
                if (vsTheme || textBlockMode)
                {

                    // A null background in text-block mode lets the host's own background show
                    // through.
                    opBoxBorder.Background = textBlockMode ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBackgroundGradientBeginKey) as Brush;
                    opBoxBorder.BorderBrush = textBlockMode ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBorderKey) as Brush;
                    opBoxBorder.BorderThickness = new Thickness(textBlockMode ? 0 : 1);

                    opBoxContent.Background = opBoxBorder.Background;
                    opBoxContent.Foreground = Application.Current.FindResource(VsBrushes.CommandBarTextActiveKey) as Brush;

                    // Setting the inherited foreground properties makes nested text elements pick
                    // up the chosen colour as well as the control itself.
                    TextElement.SetForeground(opBoxContent, opBoxContent.Foreground);
                    TextBlock.SetForeground(opBoxContent, opBoxContent.Foreground);

                }
                else
                {
                    // When theming is off, a fixed vertical white-to-grey gradient with a grey
                    // border and black text is used instead of editor resources.
                    var gradientColor = Colors.LightGray;
                    gradientColor.A = 255;
                    gradientColor.R = 228;
                    gradientColor.G = 229;
                    gradientColor.B = 240;
                    opBoxBorder.Background = opBoxContent.Background = new LinearGradientBrush(Colors.White, gradientColor, 90);
                    opBoxBorder.BorderBrush = new SolidColorBrush(Colors.Gray);
                    opBoxBorder.BorderThickness = new Thickness(1);

                    opBoxContent.Background = opBoxBorder.Background;
                    opBoxContent.Foreground = new SolidColorBrush(Colors.Black);

                    TextElement.SetForeground(opBoxContent, opBoxContent.Foreground);
                    TextBlock.SetForeground(opBoxContent, opBoxContent.Foreground);
                }

                return opBoxBorder;
            }
            catch(Exception e)
            {
                SourceLinkUtil.LogException(e, true);
            }

            return null;
        }

        /// <summary>
        /// Styles the given document in place with font, padding and colours, then wraps it in a
        /// viewer that shows a vertical scroll bar only when needed. Its theming rules match
        /// InitTextBlock.
        /// </summary>
        private FlowDocumentScrollViewer InitFlowDocument(FlowDocument content, bool vsTheme, bool textBlockMode)
        {
            content.PagePadding = new Thickness(textBlockMode ? 0 : 7);
            content.FontFamily = new FontFamily("Segoe UI");
            content.FontSize = 12;

            if (vsTheme || textBlockMode)
            {
                content.Foreground = Application.Current.FindResource(VsBrushes.CommandBarTextActiveKey) as Brush;

                content.Background = textBlockMode ? null : Application.Current.FindResource(VsBrushes.CommandBarMenuBackgroundGradientBeginKey) as Brush;
            }
            else
            {
                content.Foreground = new SolidColorBrush(Colors.Black);

                var gradientColor = Colors.LightGray;
                gradientColor.A = 255;
                gradientColor.R = 228;
                gradientColor.G = 229;
                gradientColor.B = 240;
                content.Background = new LinearGradientBrush(Colors.White, gradientColor, 90);
            }

            var opBoxScrollViewer = new FlowDocumentScrollViewer();
            opBoxScrollViewer.Document = content;
            opBoxScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            opBoxScrollViewer.BorderThickness = new Thickness(textBlockMode ? 0 : 1);

            // Border colour is set only outside text-block mode, where the border thickness is 1;
            // in text-block mode the thickness is 0.
            if (!textBlockMode)
            {
                if (vsTheme)
                    opBoxScrollViewer.BorderBrush = Application.Current.FindResource(VsBrushes.CommandBarMenuBorderKey) as Brush;
                else
                    opBoxScrollViewer.BorderBrush = new SolidColorBrush(Colors.Gray);
            }

            opBoxScrollViewer.Background = content.Background;

            return opBoxScrollViewer;
        }

        /// <summary>
        /// Chooses the destination: merged quick info through the host, or the separate presenter.
        /// The data callback, when given, is called here on the UI thread.
        /// </summary>
        private void ShowTooltip(object linkKey, bool usingTextBlock, object content, Func<object> dataCallback, IMappingSpan mappingSpan, int position, 
                                 ITextView view, bool showOnFailure = true) 
        {
            if (usingTextBlock)
            {
                ShowTooltip(linkKey, content, dataCallback != null ? dataCallback() : null, mappingSpan, position, view, showOnFailure);
                return;
            }

            ShowTooltip(content, mappingSpan, view);
        }

        /// <summary>
        /// Tracks the hover position and the tag's first span so the host can follow later edits to
        /// the buffer; if the span does not map into the current snapshot, nothing is shown.
        /// </summary>
        private void ShowTooltip(object linkKey, object content, object dataCtx, IMappingSpan mappingSpan, int position, ITextView view, bool showOnFailure = true)
        {
            if (!SourceLinkManager.IsEnabled())
                return;

            try
            {
                ITextSnapshot snapshot = view.TextBuffer.CurrentSnapshot;
                NormalizedSnapshotSpanCollection nSnapspans = mappingSpan.GetSpans(snapshot);

                if (nSnapspans.Count != 0)
                {
                    ITrackingPoint tPoint = snapshot.CreateTrackingPoint(position, PointTrackingMode.Positive);
                    ITrackingSpan tSpan = snapshot.CreateTrackingSpan(nSnapspans[0].Span, SpanTrackingMode.EdgeInclusive);

                    // If no host has been stored in the buffer yet, the tooltip is dropped.
                    GetCachedHost()?.ShowLink(linkKey, content, dataCtx, tPoint, tSpan, view, showOnFailure);
                }
            }
            catch (Exception ex)
            {
                SourceLinkUtil.LogException(ex, true);
            }
        }

        /// <summary>
        /// Shows content through the injected presenter using only a tracking span for the tag's
        /// first mapped piece; exceptions are logged.
        /// </summary>
        private void ShowTooltip(object content, IMappingSpan mappingSpan, ITextView view)
        {
            try
            {
                ITextSnapshot snapshot = view.TextBuffer.CurrentSnapshot;
                NormalizedSnapshotSpanCollection nSnapspans = mappingSpan.GetSpans(snapshot);

                if (nSnapspans.Count != 0)
                {
                    ITrackingSpan tSpan = snapshot.CreateTrackingSpan(nSnapspans[0].Span, SpanTrackingMode.EdgeInclusive);

                    m_tooltipProvider.Show(tSpan, content);
                }
            }
            catch (Exception ex)
            {
                SourceLinkUtil.LogException(ex, true);
            }
        }

        /// <summary>
        /// Lock object and owner record for one link key; OwnerThreadId is read and written only
        /// under a lock on this instance.
        /// </summary>
        private class ThreadOwner
        {
            public int OwnerThreadId;
        }

        /// <summary>
        /// Receives the span to anchor the tooltip to and the ready-built WPF content.
        /// </summary>
        public interface ILinkPresenter
        {
            void Show(ITrackingSpan span, object content);
        }
    }
}

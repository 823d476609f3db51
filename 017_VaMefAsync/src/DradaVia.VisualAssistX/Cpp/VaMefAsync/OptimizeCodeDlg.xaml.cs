/*
 * Shows a modal side-by-side diff between the caller's code and a proposal produced by a
 * background request of the managed service, and returns the accepted text. DoModal builds and
 * shows the window. OnSourceInitialized sizes it, builds a diff viewer over an original and a
 * proposed text buffer, and starts the request. A 100 ms dispatcher timer then polls the request
 * state until it completes or fails, and a completed result is written into the proposed buffer.
 * The user can right-click highlighted differences to revert them, undo reverts from a stack of
 * full-text snapshots, edit the prompt and regenerate, then accept the proposed buffer's current
 * text. mRequestInProgress gates regeneration and reverts, and mSuppressPollTimer stops handling
 * ticks once a final state has been shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using VaWPFTheming;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// Interaction logic for OptimizeCodeDlg.xaml
    /// </summary>
    public partial class OptimizeCodeDlg : Window
    {
        /// <summary>
        /// MEF imports filled by VaExportProvider.SatisfyImports in the constructor;
        /// InitializeDiffViewer checks the first four for null and reports a failure instead of
        /// building the viewer, while TextEditorFactory may be missing and only leaves the role set
        /// null.
        /// </summary>
        [Import]
        internal IWpfDifferenceViewerFactoryService DiffViewerFactory { get; set; }
        [Import]
        internal IDifferenceBufferFactoryService DiffBufferFactory { get; set; }
        [Import]
        internal ITextBufferFactoryService TextBufferFactory { get; set; }
        [Import]
        internal IContentTypeRegistryService ContentTypeRegistry { get; set; }
        [Import]
        internal ITextEditorFactoryService TextEditorFactory { get; set; }

        /// <summary>
        /// Returns the proposed code only when the dialog closed with DialogResult true, which only
        /// Accept_Click sets; Reject or closing the window any other way yields null. A nonzero
        /// hParentWnd is used as the native owner window so the dialog stays over it.
        /// </summary>
        public static string DoModal(long hParentWnd, string originalCode, string prompt)
        {
            ThreadHelper.ThrowIfNotOnUIThread("DoModal");

            OptimizeCodeDlg dlg = new OptimizeCodeDlg(originalCode, prompt);

            if (hParentWnd != 0)
            {
                WindowInteropHelper helper = new WindowInteropHelper(dlg);
                helper.Owner = new System.IntPtr(hParentWnd);
            }

            if (dlg.ShowDialog() == true)
                return dlg.mProposedCode;

            return null;
        }

        /// <summary>
        /// mProposedCode holds the last completed proposal until Accept_Click overwrites it with
        /// the buffer's text, which may include reverts.
        /// </summary>
        private readonly string mOriginalCode;
        private readonly string mInitialPrompt;
        private readonly string mTransientStatusText;
        private string mProposedCode;
        private IWpfDifferenceViewer mDiffViewer;
        private IDifferenceBuffer mDifferenceBuffer;
        private ITextBuffer mProposedBuffer;
        /// <summary>
        /// mPollTimer is non-null only while a request is being polled; StopPolling unhooks and
        /// drops it. mSuppressPollTimer makes PollTimer_Tick ignore ticks once a final state or
        /// failure has been shown, and mRequestInProgress is set only through SetCommandsEnabled.
        /// </summary>
        private DispatcherTimer mPollTimer;
        private bool mSuppressPollTimer;
        private bool mRequestInProgress;

        /// <summary>
        /// One entry is picked per dialog instance and reused for every status update of every
        /// request, so the wording does not change between polls or regenerations.
        /// </summary>
        private static readonly string[] TransientStatusOptions = new string[]
        {
            "Thinking...",
            "Pondering...",
            "Contemplating...",
            "Reflecting...",
            "Considering...",
            "Deliberating...",
            "Analyzing...",
            "Processing...",
            "Computing...",
            "Reasoning...",
            "Brainstorming...",
            "Evaluating...",
            "Working on it...",
            "Cooking up a fix...",
            "Brewing ideas...",
            "Spinning gears...",
            "Crunching code...",
        };

        private static readonly System.Random TransientStatusRandom = new System.Random();
        /// <summary>
        /// Full text of the proposed buffer captured before each revert, most recent on top; it is
        /// cleared whenever a new proposal is loaded, because older snapshots belong to a different
        /// proposal.
        /// </summary>
        private readonly Stack<string> mHistory = new Stack<string>();

        /// <summary>
        /// The integer values are cast directly from the first item of the service's state tuple,
        /// so they must stay in step with the service's numbering.
        /// </summary>
        private enum RequestState
        {
            Idle = 0,
            Queued = 1,
            Running = 2,
            Completed = 3,
            Failed = 4
        }

        /// <summary>
        /// Null inputs become empty strings. Imports are satisfied before InitializeComponent, so
        /// they are available when OnSourceInitialized builds the viewer. The prompt box,
        /// Regenerate and Accept start disabled until the first request finishes or fails.
        /// </summary>
        public OptimizeCodeDlg(string originalCode, string prompt)
        {
            this.mOriginalCode = originalCode ?? string.Empty;
            this.mInitialPrompt = prompt ?? string.Empty;
            this.mTransientStatusText = GetTransientStatusText();
            this.mProposedCode = string.Empty;

            VaExportProvider.SatisfyImports(this);
            InitializeComponent();

            this.promptTextBox.Text = this.mInitialPrompt;
            this.promptTextBox.IsReadOnly = true;
            this.promptTextBox.IsEnabled = false;
            this.regenerateButton.IsEnabled = false;
            this.acceptButton.IsEnabled = false;
            SetStatusText(this.mTransientStatusText);
        }

        /// <summary>
        /// Runs once the native window handle exists, which FitWindowToWorkingArea needs. The
        /// viewer is built before the request starts so the proposed buffer is in place when a
        /// completed poll arrives.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            WindowHelp.SetSysMenu(this, false, false);
            FitWindowToWorkingArea();
            InitializeDiffViewer();
            StartOptimizeRequest(this.mInitialPrompt);
        }

        /// <summary>
        /// Converts the monitor's working area from device pixels to WPF device-independent units,
        /// caps the window at 80% of it (never below MinWidth/MinHeight) and centers it. For
        /// example, at 96 DPI a 1920x1040 area with a 1000x700 window gives MaxWidth 1536 and
        /// MaxHeight 832. The size stays 1000x700 and Left = max(0, min(460, 920)) = 460. If the
        /// window is still wider or taller than the area, it is pinned to the area's left or top
        /// edge.
        /// </summary>
        private void FitWindowToWorkingArea()
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            if (hWnd == IntPtr.Zero)
                return;

            HwndSource source = HwndSource.FromHwnd(hWnd);
            if (source?.CompositionTarget == null)
                return;

            Rectangle workingArea = System.Windows.Forms.Screen.FromHandle(hWnd).WorkingArea;

            Matrix transformFromDevice = source.CompositionTarget.TransformFromDevice;
            System.Windows.Point topLeft = transformFromDevice.Transform(
                new System.Windows.Point(workingArea.Left, workingArea.Top));
            System.Windows.Point bottomRight = transformFromDevice.Transform(
                new System.Windows.Point(workingArea.Right, workingArea.Bottom));
            Rect workingAreaDips = new Rect(topLeft, bottomRight);

            this.MaxWidth = System.Math.Max(this.MinWidth, workingAreaDips.Width * 0.8);
            this.MaxHeight = System.Math.Max(this.MinHeight, workingAreaDips.Height * 0.8);

            this.Width = System.Math.Min(this.Width, this.MaxWidth);
            this.Height = System.Math.Min(this.Height, this.MaxHeight);

            double centeredLeft = workingAreaDips.Left + ((workingAreaDips.Width - this.Width) / 2);
            double centeredTop = workingAreaDips.Top + ((workingAreaDips.Height - this.Height) / 2);
            // Despite the name, minLeft and minTop are the largest positions that keep the right
            // and bottom edges inside the working area.
            double minLeft = workingAreaDips.Right - this.Width;
            double minTop = workingAreaDips.Bottom - this.Height;

            this.Left = minLeft < workingAreaDips.Left
                ? workingAreaDips.Left
                : System.Math.Max(workingAreaDips.Left, System.Math.Min(centeredLeft, minLeft));
            this.Top = minTop < workingAreaDips.Top
                ? workingAreaDips.Top
                : System.Math.Max(workingAreaDips.Top, System.Math.Min(centeredTop, minTop));
        }

        /// <summary>
        /// Polling stops first so no tick touches the viewer while it is being closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopPolling();
            base.OnClosed(e);
            CloseDiffViewer();
        }

        /// <summary>
        /// Unhooks the right-click handlers added in InitializeDiffViewer and closes the viewer.
        /// The finally block clears both fields even if Close throws, so later calls and the revert
        /// handlers see null and return early.
        /// </summary>
        private void CloseDiffViewer()
        {
            if (this.mDiffViewer == null)
                return;

            try
            {
                if (this.mDiffViewer.LeftView?.VisualElement != null)
                    this.mDiffViewer.LeftView.VisualElement.PreviewMouseRightButtonUp -= LeftView_PreviewMouseRightButtonUp;

                if (this.mDiffViewer.RightView?.VisualElement != null)
                    this.mDiffViewer.RightView.VisualElement.PreviewMouseRightButtonUp -= RightView_PreviewMouseRightButtonUp;

                this.mDiffViewer.Close();
            }
            finally
            {
                this.mDiffViewer = null;
                this.mDifferenceBuffer = null;
            }
        }

        /// <summary>
        /// Ignored while a request is running. The dialog is marked busy before the service is
        /// called, so a start failure goes through ShowRequestFailure, which clears the busy state.
        /// The service returns a success flag and an optional error message. Any previous timer is
        /// stopped before a new one is created, so only one timer ticks at a time.
        /// </summary>
        private void StartOptimizeRequest(string prompt)
        {
            if (this.mRequestInProgress)
                return;

            this.mSuppressPollTimer = false;
            this.acceptButton.IsEnabled = false;
            SetPromptTokenStatus(0);
            SetCommandsEnabled(true);

            VaManagedService service = VaManagedService.Get();
            if (service == null)
            {
                ShowRequestFailure("Change Code service is unavailable.");
                return;
            }

            Tuple<bool, string> startResult = service.StartOptimizeCodeRequest(this.mOriginalCode, prompt ?? string.Empty);
            if (startResult == null || !startResult.Item1)
            {
                ShowRequestFailure(startResult?.Item2 ?? "Failed to start Change Code request.");
                return;
            }

            StopPolling();
            this.mPollTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            this.mPollTimer.Tick += PollTimer_Tick;
            this.mPollTimer.Start();
        }

        private void StopPolling()
        {
            if (this.mPollTimer == null)
                return;

            this.mPollTimer.Stop();
            this.mPollTimer.Tick -= PollTimer_Tick;
            this.mPollTimer = null;
        }

        /// <summary>
        /// Each tick reads a tuple of state, proposed code, error message and prompt token count.
        /// Queued and Running only refresh the token count. Completed loads the code, enables
        /// Accept and ends polling, and Failed shows the service's message or a default one. Idle,
        /// or any value outside the enum, is treated as a failure.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (this.mSuppressPollTimer)
                return;

            VaManagedService service = VaManagedService.Get();
            if (service == null)
            {
                ShowRequestFailure("Change Code service became unavailable.");
                return;
            }

            Tuple<int, string, string, int> stateResult = service.GetOptimizeCodeRequestState();
            if (stateResult == null)
            {
                ShowRequestFailure("Failed to retrieve Change Code state.");
                return;
            }

            RequestState state = (RequestState)stateResult.Item1;
            string proposedCode = stateResult.Item2;
            string errorMessage = stateResult.Item3;
            int promptTokenCount = stateResult.Item4;

            if (state == RequestState.Queued || state == RequestState.Running)
            {
                SetPromptTokenStatus(promptTokenCount);
                return;
            }

            if (state == RequestState.Completed)
            {
                SetProposedCode(proposedCode ?? string.Empty);
                this.acceptButton.IsEnabled = true;
                SetStatusText("Right-click a red/green highlighted change to revert it or undo a revert.", false);
                this.mSuppressPollTimer = true;
                StopPolling();
                SetCommandsEnabled(false);
                return;
            }

            if (state == RequestState.Failed)
            {
                ShowRequestFailure(string.IsNullOrEmpty(errorMessage) ? "Change Code failed." : errorMessage);
                return;
            }

            ShowRequestFailure("Change Code is idle.");
        }

        /// <summary>
        /// Ends polling and clears the busy state so the prompt and Regenerate become usable again
        /// for a retry. The status is shown in the error color, and Accept stays disabled.
        /// </summary>
        private void ShowRequestFailure(string message)
        {
            this.mSuppressPollTimer = true;
            this.acceptButton.IsEnabled = false;
            SetStatusText(message, true);
            StopPolling();
            SetCommandsEnabled(false);
        }

        /// <summary>
        /// The parameter means a request is in progress. The prompt box and Regenerate are enabled
        /// only when it is false, and the box is read-only while it is true.
        /// </summary>
        private void SetCommandsEnabled(bool requestInProgress)
        {
            this.mRequestInProgress = requestInProgress;

            if (this.regenerateButton != null)
                this.regenerateButton.IsEnabled = !requestInProgress;

            if (this.promptTextBox != null)
            {
                this.promptTextBox.IsEnabled = !requestInProgress;
                this.promptTextBox.IsReadOnly = requestInProgress;
            }
        }

        /// <summary>
        /// The left buffer holds the original code and the right buffer holds the proposal, which
        /// is empty at first. Both use the plain "text" content type. The difference buffer
        /// compares them, so every later Replace on mProposedBuffer updates the highlighted
        /// differences. The viewer's element replaces anything already in viewerHost.
        /// </summary>
        private void InitializeDiffViewer()
        {
            if (this.DiffViewerFactory == null || this.DiffBufferFactory == null ||
                this.TextBufferFactory == null || this.ContentTypeRegistry == null)
            {
                ShowRequestFailure("Unable to load Visual Studio diff services.");
                return;
            }

            IContentType contentType = this.ContentTypeRegistry.GetContentType("text");
            ITextBuffer originalBuffer = this.TextBufferFactory.CreateTextBuffer(this.mOriginalCode, contentType);
            this.mProposedBuffer = this.TextBufferFactory.CreateTextBuffer(this.mProposedCode, contentType);
            this.mDifferenceBuffer = this.DiffBufferFactory.CreateDifferenceBuffer(originalBuffer, this.mProposedBuffer);

            ITextViewRoleSet roleSet = this.TextEditorFactory?.CreateTextViewRoleSet(
                PredefinedTextViewRoles.Document,
                PredefinedTextViewRoles.Interactive,
                PredefinedTextViewRoles.Zoomable,
                "DIFF");

            this.mDiffViewer = this.DiffViewerFactory.CreateDifferenceView(
                this.mDifferenceBuffer,
                roleSet,
                null);
            this.mDiffViewer.ViewMode = DifferenceViewMode.SideBySide;

            // Both hosts are passed through HideBottomControl for the margin named
            // "BottomControl"; a host without that margin is left unchanged.
            HideBottomControl(this.mDiffViewer?.LeftHost, "BottomControl");
            HideBottomControl(this.mDiffViewer?.RightHost, "BottomControl");

            if (this.mDiffViewer.VisualElement != null)
            {
                this.viewerHost.Children.Clear();
                this.viewerHost.Children.Add(this.mDiffViewer.VisualElement);
            }

            if (this.mDiffViewer.LeftView?.VisualElement != null)
                this.mDiffViewer.LeftView.VisualElement.PreviewMouseRightButtonUp += LeftView_PreviewMouseRightButtonUp;

            if (this.mDiffViewer.RightView?.VisualElement != null)
                this.mDiffViewer.RightView.VisualElement.PreviewMouseRightButtonUp += RightView_PreviewMouseRightButtonUp;

            ScrollToFirstLine(() => this.mDiffViewer?.LeftView);
        }

        /// <summary>
        /// Collapses the named margin if the host has one; a missing host, name or margin leaves
        /// everything unchanged.
        /// </summary>
        private static void HideBottomControl(IWpfTextViewHost host, string marginName)
        {
            if (host == null || string.IsNullOrEmpty(marginName))
                return;

            IWpfTextViewMargin margin = host.GetTextViewMargin(marginName);
            if (margin?.VisualElement == null)
                return;

            margin.VisualElement.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the whole proposed buffer, which recomputes the diff, and clears the revert
        /// history. If the viewer was never built, only the field is updated, and Accept_Click
        /// falls back to it.
        /// </summary>
        private void SetProposedCode(string proposedCode)
        {
            this.mProposedCode = proposedCode ?? string.Empty;
            this.mHistory.Clear();

            if (this.mProposedBuffer == null)
                return;

            this.mProposedBuffer.Replace(new Span(0, this.mProposedBuffer.CurrentSnapshot.Length), this.mProposedCode);
            ScrollToFirstLine(() => this.mDiffViewer?.RightView);
        }

        /// <summary>
        /// The scroll is queued at Background priority so it runs after pending layout and diff
        /// updates. The getter is evaluated only then, so a viewer closed in the meantime yields
        /// null and nothing happens.
        /// </summary>
        private void ScrollToFirstLine(System.Func<IWpfTextView> getter)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(delegate
            {
                IWpfTextView textView = getter?.Invoke();
                if (textView == null || textView.TextSnapshot == null || textView.TextSnapshot.LineCount <= 0)
                    return;

                ITextSnapshotLine firstLine = textView.TextSnapshot.GetLineFromLineNumber(0);
                textView.DisplayTextLineContainingBufferPosition(firstLine.Start, 0, ViewRelativePosition.Top);
            }));
        }

        /// <summary>
        /// ClearValue restores the styled or inherited foreground instead of fixing a color, so the
        /// theme still applies after an error has been shown.
        /// </summary>
        private void SetStatusText(string statusText, bool useErrorColor = false)
        {
            if (this.statusText == null)
                return;

            this.statusText.Text = statusText ?? string.Empty;
            if (useErrorColor)
            {
                this.statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
            else
            {
                this.statusText.ClearValue(TextBlock.ForegroundProperty);
            }
        }

        /// <summary>
        /// A positive count is appended to the fixed status text, for example "Thinking... (512
        /// tokens)"; zero or a negative count shows the text alone.
        /// </summary>
        private void SetPromptTokenStatus(int promptTokenCount)
        {
            if (promptTokenCount > 0)
            {
                SetStatusText($"{this.mTransientStatusText} ({promptTokenCount} tokens)", false);
                return;
            }

            SetStatusText(this.mTransientStatusText, false);
        }

        private static string GetTransientStatusText()
        {
            // Next(17) returns 0 to 16, so every entry of the array can be chosen and the index is
            // always in range.
            int index = TransientStatusRandom.Next(TransientStatusOptions.Length);
            return TransientStatusOptions[index];
        }

        /// <summary>
        /// Takes the live buffer text so that reverts made in the viewer are part of the result;
        /// the stored proposal is used only if there is no buffer.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs args)
        {
            this.mProposedCode = this.mProposedBuffer?.CurrentSnapshot?.GetText() ?? this.mProposedCode;
            DialogResult = true;
            Close();
        }

        private void Reject_Click(object sender, RoutedEventArgs args)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Clears the old proposal, which also empties the revert history, then starts a new
        /// request with the current, possibly edited, prompt text.
        /// </summary>
        private void Regenerate_Click(object sender, RoutedEventArgs args)
        {
            if (this.mRequestInProgress)
                return;

            SetProposedCode(string.Empty);
            ScrollToFirstLine(() => this.mDiffViewer?.LeftView);
            StartOptimizeRequest(this.promptTextBox?.Text ?? string.Empty);
        }

        /// <summary>
        /// Enter regenerates only when no request is running and focus is inside the prompt box.
        /// Marking the key handled keeps the text box from processing it further.
        /// </summary>
        private void PromptTextBox_PreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Return)
                return;

            bool shouldRegenerate = !this.mRequestInProgress && this.promptTextBox != null && this.promptTextBox.IsKeyboardFocusWithin;
            if (!shouldRegenerate)
                return;

            args.Handled = true;
            Regenerate_Click(this.regenerateButton, new RoutedEventArgs());
        }

        /// <summary>
        /// The right view shows the proposed text, so Remove differences, which have no lines
        /// there, are excluded from reverting.
        /// </summary>
        private void RightView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs args)
        {
            ShowRevertContextMenu(this.mDiffViewer?.RightView, DifferenceType.Remove, args);
        }

        /// <summary>
        /// The left view shows the original text, so Add differences, which have no lines there,
        /// are excluded from reverting.
        /// </summary>
        private void LeftView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs args)
        {
            ShowRevertContextMenu(this.mDiffViewer?.LeftView, DifferenceType.Add, args);
        }

        /// <summary>
        /// Builds a menu for the line under the mouse: a revert item when a revertible difference
        /// covers that line, and an Undo item when there is history. Nothing is shown while a
        /// request runs. The mouse Y is relative to the visible element, so ViewportTop is added to
        /// get the view's layout coordinate. When no item applies, the event is left unhandled and
        /// the editor's default behavior continues.
        /// </summary>
        private void ShowRevertContextMenu(IWpfTextView textView, DifferenceType requiredType, MouseButtonEventArgs args)
        {
            if (this.mRequestInProgress || textView == null || this.mDifferenceBuffer == null)
                return;

            ISnapshotDifference snapDiff = this.mDifferenceBuffer.CurrentSnapshotDifference;
            if (snapDiff == null)
                return;

            System.Windows.Point mousePoint = args.GetPosition(textView.VisualElement);
            ITextViewLine line = textView.TextViewLines.GetTextViewLineContainingYCoordinate(
                mousePoint.Y + textView.ViewportTop);
            if (line == null)
                return;

            ITextSnapshot bufferSnapshot = (textView == this.mDiffViewer.LeftView)
                ? snapDiff.LeftBufferSnapshot
                : snapDiff.RightBufferSnapshot;
            SnapshotPoint point = line.Start;

            ContextMenu menu = new ContextMenu();
            Difference diff = FindDifferenceAtPoint(snapDiff, point, bufferSnapshot);
            if (diff != null && diff.DifferenceType != requiredType)
            {
                MenuItem revertItem = new MenuItem { Header = "_Revert This Change" };
                // The difference and snapshot difference captured when the menu opened are what
                // get reverted when the item is clicked.
                revertItem.Click += delegate
                {
                    RevertDifference(diff, snapDiff);
                };
                menu.Items.Add(revertItem);
            }

            if (this.mHistory.Count > 0)
            {
                MenuItem undoItem = new MenuItem { Header = "_Undo" };
                undoItem.Click += delegate
                {
                    UndoLastRevert();
                };
                menu.Items.Add(undoItem);
            }

            if (menu.Items.Count == 0)
                return;

            menu.PlacementTarget = textView.VisualElement;
            menu.IsOpen = true;
            args.Handled = true;
        }

        /// <summary>
        /// Linear scan that returns the first difference whose span in the given snapshot holds the
        /// point. The end position also matches, since Contains excludes it; this catches a point
        /// at the end of a span, including a zero-length span. Returns null when nothing matches.
        /// </summary>
        private static Difference FindDifferenceAtPoint(ISnapshotDifference snapDiff, SnapshotPoint point, ITextSnapshot snapshot)
        {
            IList<Difference> differences = snapDiff.LineDifferences.Differences;
            for (int i = 0; i < differences.Count; i++)
            {
                SnapshotSpan span = snapDiff.MapToSnapshot(differences[i], snapshot);
                if (span.Contains(point.Position) || (int)span.End == point.Position)
                    return differences[i];
            }

            return null;
        }

        /// <summary>
        /// Saves the full proposed text for undo, then puts the original lines back in place of the
        /// difference's proposed lines. Each Replace on the proposed buffer recomputes the diff.
        /// </summary>
        private void RevertDifference(Difference diff, ISnapshotDifference snapDiff)
        {
            if (this.mProposedBuffer == null || this.mDifferenceBuffer == null)
                return;

            this.mHistory.Push(this.mProposedBuffer.CurrentSnapshot.GetText());

            SnapshotSpan removedSpan = snapDiff.MapToSnapshot(diff, snapDiff.LeftBufferSnapshot);
            SnapshotSpan addedSpan = snapDiff.MapToSnapshot(diff, snapDiff.RightBufferSnapshot);

            // Removed lines are reinserted together with the line break that follows them. For
            // example, in an original "a\r\nb\r\nc" with "b" at [3,4), the characters at 4 and 5
            // are "\r\n", so the span becomes [3,6) and "b\r\n" is inserted.
            if (diff.DifferenceType == DifferenceType.Remove)
            {
                ITextSnapshot original = removedSpan.Snapshot;
                int end = removedSpan.End.Position;
                if (end + 1 < original.Length && original[end] == '\r' && original[end + 1] == '\n')
                    removedSpan = new SnapshotSpan(original, removedSpan.Start.Position, removedSpan.Length + 2);
                else if (end < original.Length && original[end] == '\n')
                    removedSpan = new SnapshotSpan(original, removedSpan.Start.Position, removedSpan.Length + 1);
            }

            string replacementText = removedSpan.GetText();

            // Added lines are deleted together with their trailing line break, or with the
            // preceding break when they end the buffer. For example, in "a\nb" with "b" at [2,3),
            // end equals the length 3 and proposed[1] is '\n', so the span becomes [1,3) and "a"
            // remains. Change differences skip both adjustments and are replaced line for line.
            if (diff.DifferenceType == DifferenceType.Add)
            {
                ITextSnapshot proposed = addedSpan.Snapshot;
                int start = addedSpan.Start.Position;
                int end = addedSpan.End.Position;
                if (end + 1 < proposed.Length && proposed[end] == '\r' && proposed[end + 1] == '\n')
                {
                    end += 2;
                }
                else if (end < proposed.Length && proposed[end] == '\n')
                {
                    end += 1;
                }
                else if (end == proposed.Length && start >= 2 && proposed[start - 2] == '\r' && proposed[start - 1] == '\n')
                {
                    start -= 2;
                }
                else if (end == proposed.Length && start >= 1 && proposed[start - 1] == '\n')
                {
                    start -= 1;
                }
                addedSpan = new SnapshotSpan(proposed, start, end - start);
            }

            this.mProposedBuffer.Replace(addedSpan, replacementText);
        }

        /// <summary>
        /// Restores the entire proposed buffer from the most recent snapshot, so repeated undos
        /// step back through reverts in reverse order. Both views are then scrolled to the top.
        /// </summary>
        private void UndoLastRevert()
        {
            if (this.mHistory.Count == 0 || this.mProposedBuffer == null)
                return;

            this.mProposedBuffer.Replace(
                new Span(0, this.mProposedBuffer.CurrentSnapshot.Length),
                this.mHistory.Pop());

            ScrollToFirstLine(() => this.mDiffViewer?.LeftView);
            ScrollToFirstLine(() => this.mDiffViewer?.RightView);
        }
    }
}

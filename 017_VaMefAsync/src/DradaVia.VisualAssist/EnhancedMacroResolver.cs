/*
 * Expands a macro through a dedicated parse server and shows the result in a quick info popup.
 * PrepareMacroExpansion reads the current buffer text and adds the macro between unique tags, then
 * returns a closure that parses that text with macro expansion on and cuts out the text between
 * the tags. DisplayMacroExpansion queues the closure on one shared background queue, adds an
 * animated status block to the popup and polls for the result every 50 ms on a DispatcherTimer. It
 * writes the result into the quick info buffer and supports click-to-copy. Static flags coordinate
 * one-time server setup, the restart policy in ServerRestarting and the teardown in Shutdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using vaIPCnet;
using TelvoVan.VaCodeInspections;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    internal static class EnhancedMacroResolver
    {
        /// <summary>
        /// The queue is only built on first use, through .Value in DisplayMacroExpansion. Shutdown
        /// checks IsValueCreated, so it never creates a queue just to dispose it.
        /// </summary>
        private static readonly Lazy<EnhancedMacroResolverQueue<string>> m_queueMacros =
            new Lazy<EnhancedMacroResolverQueue<string>>(() => new EnhancedMacroResolverQueue<string>());

        /// <summary>
        /// The buffer and options work runs on the caller's thread, while the returned Func does
        /// the slow parse later on the queue's worker thread. Null is returned in several cases:
        /// the feature is off, an input is missing, the server was shut down, no options are found,
        /// the file has no entry in the modified-buffer map, or something throws. A missing
        /// settings object counts as enabled because of the ?? true.
        /// </summary>
        public static Func<string> PrepareMacroExpansion(string doexpand_macro, SnapshotPoint? squiggleSpan, ITextBuffer triggerPointBuffer)
        {
            try
            {
                if ((VaManagedService.Get()?.Settings?.EnableEnhancedMacroExpansion ?? true) && !String.IsNullOrWhiteSpace(doexpand_macro) && squiggleSpan != null &&
                    triggerPointBuffer != null && !m_bServerShutdown)
                {
                    var start = squiggleSpan.Value.Position;
                    var lineNumber = squiggleSpan.Value.GetContainingLine()?.LineNumber ?? 0;


                    ITextDocument doc = null;
                    // The file path comes from the ITextDocument stored in the buffer's property
                    // bag. If the normalized path is blank, nothing is prepared and null is
                    // returned.
                    triggerPointBuffer?.Properties?.TryGetProperty(typeof(ITextDocument), out doc);
                    var mainBuffer_path = BufferListener.NormalizeFilePath(doc?.FilePath);
                    if (!String.IsNullOrWhiteSpace(mainBuffer_path))
                    {
                        var opts = BufferListener.GetCompilationOptions(doc, true);
                        // Default options mean there is no real project context for this file. If
                        // the setting allows, the last non-default options seen are reused
                        // instead, so a hover in such a file still parses with a real
                        // configuration. Non-default options are remembered for later calls.
                        if (opts?.DefaultOptions ?? true)
                        {
                            if (VaManagedService.Get()?.Settings?.EnableEnhancedMacroExpansionUseLastContext ?? true)
                            {
                                if (m_lastCompilationOptions != null)
                                {
                                    opts = m_lastCompilationOptions;
                                }
                            }
                        }
                        else
                        {
                            m_lastCompilationOptions = opts;
                        }

                        // This is reached when GetCompilationOptions gave null and no earlier
                        // options were stored to fall back on.
                        if (opts == null)
                        {
                            return null;
                        }

                        // Do we need to include any buffer changes?
                        bool isModified = false;
                        // The map goes from file path to current text and is passed to the parser
                        // as overlays. The main file must be in it, because the injected macro is
                        // written into that entry.
                        var modifiedbuffers = ParseResultsCT.GetModifiedBuffers(mainBuffer_path, out isModified, true);
                        if (modifiedbuffers != null && modifiedbuffers.TryGetValue(mainBuffer_path, out string buffer))
                        {
                            // Insert the macro to be expanded as code
                            var delim = buffer.Contains("\r\n") ? "\r\n" : (buffer.Contains("\n") ? "\n" : "\r");

                            // A fresh GUID per call makes the start and end markers unique, so
                            // IndexOf on the parser output cannot hit some other text by chance.
                            var tagids = Guid.NewGuid().ToString();
                            var tagstart = "//<<<" + tagids;
                            var tagend = "//>>>" + tagids;

                            buffer = String.Join(delim,
                                                 buffer.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                                                       .Take(lineNumber)
                                                       .Concat(new[] { "" })
                                                       .Concat(Enumerable.Repeat("#endif", 20)) // add some safety padding to close any pending open macros
                                                       .Concat(new[]
                                                       {
                                                           "",
                                                           "// macro to expand: " + doexpand_macro,
                                                           tagstart,
                                                           doexpand_macro,
                                                           tagend,
                                                       }));
                            // The entry is replaced in the same dictionary the closure captures,
                            // so the parse sees this rebuilt text and not the editor's.
                            modifiedbuffers[mainBuffer_path] = buffer;

                            // The closure captures modifiedbuffers, opts and both tags. It is
                            // meant to run once on the queue's worker thread, in
                            // DisplayMacroExpansion.
                            return () =>
                            {
                                try
                                {
                                    // set file parser options
                                    InvokeOnServer.target_modifier = (ref Target t) => t.server += ServerSuffix;
                                    // This runs only on the first expansion: it registers the
                                    // restart policy for the dedicated server and starts the
                                    // source manager client in the temp folder. The flag also
                                    // tells Shutdown that there is a server to stop.
                                    if (!m_bClangServerToAllocationCallback)
                                    {
                                        InvokeOnServer.RegisterServerRestartingCallback(EnhancedMacroServerName, ServerRestarting);
                                        SourceManager_client.Initialize(Path.GetTempPath());
                                        m_bClangServerToAllocationCallback = true;
                                    }

                                    using (var parser = FileParser_client.Create(mainBuffer_path, opts))
                                    {
                                        var err_msg = default(string);
                                        // The parse uses the expand_macro flag and the modified
                                        // buffers as overlays, with the project directory taken
                                        // from the options. On failure err_msg may explain why.
                                        var parseresult = parser?.Parse(ParseFlags.expand_macro, modifiedbuffers, out err_msg, opts?.ProjectDir);
                                        var debugparseinfo = parseresult?.info;
                                        if (debugparseinfo != null)
                                        {
                                            // Each outcome adds one line to the debug history:
                                            // success info, an error message, or a plain failure
                                            // when neither info nor a message came back.
                                            ParseResultsInfo2.AppendDebugHistory(String.Format("{0} - macro expansion #{1} {2}", debugparseinfo.start_time.ToLongTimeString(), debugparseinfo.parse_no, debugparseinfo.success));
                                        }
                                        else if (!string.IsNullOrWhiteSpace(err_msg))
                                        {
                                            ParseResultsInfo2.AppendDebugHistory($"Macro expansion failed, skipped ({err_msg})...");
                                        }
                                        else
                                        {
                                            ParseResultsInfo2.AppendDebugHistory($"Macro expansion failed, failed (null returned)...");
                                        }

                                        // Optionally add the Debug output to the Diags window
                                        QuickFixListToolWindow.DebugTabsUpdate(debugparseinfo?.debug_params, debugparseinfo?.debug_yaml, debugparseinfo?.debug_stdout, debugparseinfo?.debug_stderr);

                                        // The expansion is read from the parser's debug stdout and
                                        // not from the parse result. Both tags must be found, with
                                        // the end after the start. For example, stdout holding
                                        // "//<<<G\n x + 1\n//>>>G" yields "x + 1" after Trim.
                                        var start_pos = debugparseinfo?.debug_stdout?.IndexOf(tagstart) ?? -1;
                                        var end_pos = debugparseinfo?.debug_stdout?.IndexOf(tagend) ?? -1;
                                        if (start_pos != -1 && end_pos != -1 && end_pos > start_pos)
                                        {
                                            // strip out our tags
                                            var result = debugparseinfo.debug_stdout.Substring(start_pos + tagstart.Length,
                                                                                               end_pos - (start_pos + tagstart.Length))
                                                                                               .Trim();
                                            // beautify result
                                            string formattedResult = null;
                                            bool formatit = VaManagedService.Get()?.Settings?.EnableFormatEnhancedMacroExpansion ?? true;

                                            // An empty expansion shows a placeholder, so the user
                                            // can tell that the macro expanded to nothing and the
                                            // call did not fail.
                                            if (string.IsNullOrWhiteSpace(result))
                                            {
                                                result = "<<< nothing >>>";
                                            }
                                            else if (formatit)
                                            {
                                                // Formatting runs only when the setting allows it
                                                // (the default is on). The style and numeric
                                                // arguments are passed as given.
                                                formattedResult = FileParser_client.FormatCode(result, default(FormatStyle), 100u, 2u, null);
                                            }

                                            if (!String.IsNullOrWhiteSpace(formattedResult))
                                            {
                                                // keeping indentation from a different functions would be wrong, so put each output line into a block of its own
                                                formattedResult = String.Join(Environment.NewLine, formattedResult.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                                                                                                                  .Select(line => new string(' ', 2) + line));

                                                // If formatting gave back blank text, the raw
                                                // trimmed expansion is returned at the next return
                                                // instead.
                                                return formattedResult;
                                            }

                                            return result;
                                        }
                                    }

                                    // Null here means the tags were not found in the output, for
                                    // example after a failed parse.
                                    return null;
                                }
                                finally
                                {
                                    InvokeOnServer.clear_target_modifier();
                                }
                            };

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("ERROR: VaMef Exception Caught (prepareClangMacroExpansion):\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n");
            }

            return null;
        }

        /// <summary>
        /// The text is measured at the DPI of the given visual, with 1.0 pixels per DIP when no
        /// visual is passed.
        /// </summary>
        private static FormattedText CreateFormattedText(string text, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, Visual visual)
        {
            double pixelsPerDip = 1d;
            if (visual != null)
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
            }
            return new FormattedText(text, culture, flowDirection, typeface, emSize, foreground, pixelsPerDip);
        }

        /// <summary>
        /// The server-restart callback: returning true allows a restart. A non-null ExitTimes array
        /// holds past exit times and is checked against both limits. A null array means the server
        /// shut down, and reconnecting through Initialize starts it again. Once Shutdown has run,
        /// restarts are always refused.
        /// </summary>
        private static bool ServerRestarting(DateTime[] ExitTimes)
        {
            if (m_bServerShutdown)
                return false;

            if (ExitTimes != null)
            {
                // The restart is refused when the number of recorded exits has reached the
                // absolute limit.
                if (Settings.DontRestartServer_MaxAbsoluteRestarts != null)
                    if (ExitTimes.Length >= Settings.DontRestartServer_MaxAbsoluteRestarts)
                    {
                        return false;
                    }
                
                if (Settings.DontRestartServer_MaxShortTimeRestarts_min != null)
                {
                    // Exits inside the last N minutes are counted, and the restart is refused once
                    // the count goes past the short-time limit. With a 5-minute window and a limit
                    // of 3, exits 1, 2, 3 and 4 minutes ago give a count of 4, which is above 3,
                    // so the restart is refused.
                    int numRestarts = 0;
                    foreach (DateTime time in ExitTimes)
                    {
                        if ((DateTime.Now - time).TotalSeconds <= (int)Settings.DontRestartServer_MaxShortTimeRestarts_min * 60)
                            if (++numRestarts > Settings.DontRestartServer_MaxShortTimeRestarts)  // If the exit count is higher than the setting value
                                return false;           // Don't restart
                    }
                }

                return true;
            }
            else
            {
                // Server has shut down.  Connect to it, to start it back up again...
                try
                {
                    SourceManager_client.Initialize(Path.GetTempPath());
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// This is set after the restart callback is registered and the client is set up, and
        /// cleared in Shutdown. It makes the setup happen once and makes Shutdown stop the server.
        /// </summary>
        private static bool m_bClangServerToAllocationCallback = false;
        /// <summary>
        /// Once this is true, PrepareMacroExpansion returns null and ServerRestarting refuses
        /// restarts. No shown code resets it.
        /// </summary>
        private static bool m_bServerShutdown = false;
        private const string ServerSuffix = "$EnhancedMacroResolver";
        /// <summary>
        /// This must match the name the target modifier produces from ServerSuffix, because it is
        /// used to register the callback and to stop the server instance.
        /// </summary>
        private static readonly string EnhancedMacroServerName = "VaCodeInspectionsServer.exe" + ServerSuffix + "_CI_1";
        /// <summary>
        /// Holds the last non-default options, used as a fallback when a file only has default
        /// options.
        /// </summary>
        private static TelvoVan.VaCodeInspections.IPC.CompilationOptions m_lastCompilationOptions = null;
        
        /// <summary>
        /// This method returns at once, and the rest happens on timer ticks until the quick info
        /// session is dismissed. doexpand is the closure from PrepareMacroExpansion, and
        /// quickInfoContentBuffer is the popup's text buffer that gets the result.
        /// quickInfoContentString is what gets copied when the expansion is empty.
        /// </summary>
        public static void DisplayMacroExpansion(Func<string> doexpand, IAsyncQuickInfoSession quickInfoSession, IList<object> quickInfoContent, ITextBuffer quickInfoContentBuffer, string quickInfoContentString)
        {
            var doexpand_macro = doexpand;
            var triggerPointBuffer = quickInfoContentBuffer;
            var squiggleSpan = quickInfoContentString;

            if (doexpand_macro == null)
            {
                return;
            }

            if (quickInfoContent == null || triggerPointBuffer == null)
            {
                return;
            }

            try
            {
                // This block first shows the first clock glyph as a progress spinner, then the
                // timing status, then the clipboard messages.
                var expandTextBlock = new TextBlock()
                {
                    Text = m_syncway[0],
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 2, 0, 0),
                    FontSize = 14,
                    Visibility = Visibility.Visible
                };
                expandTextBlock.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.SystemGrayTextBrushKey);

                // A one-element array lets the Loaded handler store the block's parent where the
                // timer handler can read it. The parent is used to find the popup's text view and
                // to take clicks.
                var x_formatted_view = new FrameworkElement[] { null };
                expandTextBlock.Loaded += (s, e) =>
                {
                    x_formatted_view[0] = VisualTreeHelper.GetParent(expandTextBlock) as FrameworkElement;
                };
                quickInfoContent.Add(expandTextBlock);

                var sw = Stopwatch.StartNew();

                // Passing true clears all queued jobs and stored results, so only the newest hover
                // is pending. A waiting popup whose job or result was dropped never gets a result
                // and keeps spinning until it is dismissed.
                var worktoken = m_queueMacros.Value.Enqueue(doexpand_macro, true);

                // This counts spinner frames while waiting and is set to -1 once the result
                // arrives. After that, ticks only handle clipboard requests.
                int tickCount = 0;
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(50);
                Tuple<string, int> clipboard_args = null;
                timer.Tick += (s, e) =>
                {
                    if (!timer.IsEnabled)
                    {
                        return;
                    }

                    try
                    {
                        if (tickCount >= 0)
                        {
                            // The result is taken and removed in one step, so each token's result
                            // is used once. The glyph index wraps after 12 ticks, which is 0.6 s
                            // per turn at 50 ms.
                            if (!m_queueMacros.Value.TryTakeResult(worktoken, out string formattedResult, true))
                            {
                                expandTextBlock.Text = m_syncway[++tickCount % m_syncway.Length];
                            }
                            else
                            {
                                tickCount = -1;
                                expandTextBlock.Text = $"[Clang done in {sw.ElapsedMilliseconds}ms]";
                                expandTextBlock.FontSize = 8;
                                sw.Stop();
                                if (!String.IsNullOrWhiteSpace(formattedResult))
                                {
                                    // Append the string to the quick info buffer so that its recorded
                                    // in the Find References results.
                                    using (var edit = triggerPointBuffer.CreateEdit())
                                    {
                                        // When the keep-both setting is off, everything from the
                                        // existing "Expands to:" label to the end of the buffer is
                                        // replaced. Otherwise, or when that label is not found,
                                        // the result is appended after a blank line.
                                        var prefix8 = VaManagedService.Get()?.Settings?.EnableEnhancedMacroExpansionKeepBoth ?? true;
                                        var expandResult = "Clang expanded to: \n" + formattedResult;

                                        bool appended = false;
                                        if (!prefix8)
                                        {
                                            int start_pos = triggerPointBuffer.CurrentSnapshot.GetText().IndexOf("Expands to:");
                                            if (start_pos != -1)
                                            {
                                                edit.Replace(start_pos, triggerPointBuffer.CurrentSnapshot.Length - start_pos, expandResult);
                                                appended = true;
                                            }
                                        }

                                        if (!appended)
                                        {
                                            edit.Insert(triggerPointBuffer.CurrentSnapshot.Length, "\n\n" + expandResult);
                                        }

                                        // Apply commits the change to the buffer, and the using
                                        // block disposes the edit afterwards.
                                        edit.Apply();

                                        // Ensure the popup is wide enough
                                        try
                                        {
                                            if (x_formatted_view[0] != null)
                                            {
                                                // The first visual child of the captured parent is
                                                // assumed to be the text view. If it is not, the as
                                                // cast gives null and the width step is skipped.
                                                var textView = VisualTreeHelper.GetChild(x_formatted_view[0], 0) as IWpfTextView;
                                                var tooltip = textView?.VisualElement;
                                                var display = textView?.FormattedLineSource?.DefaultTextProperties;
                                                if (tooltip != null && display != null)
                                                {
                                                    // Get the new text. Note: use font size for ElementEditor/tooltip
                                                    var edit_format = CreateFormattedText(expandResult,
                                                                                          CultureInfo.CurrentCulture,
                                                                                          FlowDirection.LeftToRight,
                                                                                          display.Typeface,
                                                                                          display.FontRenderingEmSize,
                                                                                          display.ForegroundBrush,
                                                                                          x_formatted_view[0]);
                                                    // set how wide it will be, add 10% padding
                                                    var acquired_length = edit_format.Width * 1.1;
                                                    if (tooltip.MaxWidth < acquired_length)
                                                    {
                                                        tooltip.MaxWidth = acquired_length;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            LogError("ERROR: Failed to estimate text width: " + exc.Message);
                                        }
                                    }
                                }

                                if (x_formatted_view[0] != null)
                                {
                                    // A click only records a copy request: the result, or the
                                    // quick info string when the result is blank, with 10 retries.
                                    // The next tick does the copy. The handler is added once,
                                    // because tickCount is -1 from then on.
                                    x_formatted_view[0].MouseLeftButtonDown += (s2, e2) =>
                                    {
                                        clipboard_args = Tuple.Create(String.IsNullOrWhiteSpace(formattedResult) ? squiggleSpan : formattedResult, 10);
                                    };
                                    expandTextBlock.ToolTip = "Click to copy resolved macro to clipboard";
                                }
                            }
                        }

                        // The clipboard is set on a later tick. If it fails with this one COM
                        // error while tries remain, the request is stored again with one fewer try
                        // for the next tick. Any other failure sets the count to -1. Once the
                        // count reaches zero, the failure text is shown.
                        if (clipboard_args != null)
                        {
                            var clip_text = clipboard_args.Item1;
                            var clip_tries = clipboard_args.Item2;

                            if (!String.IsNullOrWhiteSpace(clip_text) && clip_tries >= 0)
                            {
                                // The request is cleared before the attempt, so a successful copy
                                // is not repeated; only the retry path puts it back.
                                clipboard_args = null;

                                var accepted = false;
                                try
                                {
                                    Clipboard.SetText(clip_text);
                                    expandTextBlock.Text = "Copied to the clipboard...";
                                    expandTextBlock.FontSize = 12;

                                    accepted = true;
                                }
                                catch (COMException comx) when (comx.HResult == unchecked((int)0x800401D0) && clip_tries > 0)
                                {
                                    clipboard_args = Tuple.Create(clip_text, --clip_tries);
                                }
                                catch
                                {
                                    clip_tries = -1;
                                }

                                if (!accepted && clip_tries <= 0)
                                {
                                    expandTextBlock.Text = "Failed to copy to the clipboard...";
                                    expandTextBlock.FontSize = 12;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError("ERROR: VaMef Exception Caught (doClangMacroExpansion/2):\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n");
                    }
                };
                timer.Start();

                // The handler is declared before it is assigned so it can unsubscribe itself. On
                // dismissal it stops the timer; otherwise the timer would keep ticking and keep
                // the popup's objects alive.
                EventHandler<QuickInfoSessionStateChangedEventArgs> exitHandler = null;
                exitHandler = (s, e) =>
                {
                    if (e.NewState == QuickInfoSessionState.Dismissed)
                    {
                        timer.Stop();
                        ((IAsyncQuickInfoSession)s).StateChanged -= exitHandler;
                    }
                };
                quickInfoSession.StateChanged += exitHandler;
            }
            catch (Exception ex)
            {
                LogError("ERROR: VaMef Exception Caught (doClangMacroExpansion):\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n");
            }
        }

        /// <summary>
        /// The spinner cycles through these 12 clock-face glyphs.
        /// </summary>
        private static readonly string[] m_syncway = new[] { "🕐", "🕑", "🕒", "🕓", "🕔", "🕕", "🕖", "🕗", "🕘", "🕙", "🕚", "🕛" };

        /// <summary>
        /// This is called from catch blocks and from the queue's worker thread, so it swallows its
        /// own failures. It writes to the service log and to the debug tabs.
        /// </summary>
        internal static void LogError(string msg)
        {
            try
            {
                VaManagedService.Get()?.WriteToLog(msg);

                QuickFixListToolWindow.DebugTabsUpdate(null, msg, null, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposing the queue joins its worker thread, so a parse in progress holds this up until
        /// it ends. The server flag is set before the server is stopped, so ServerRestarting
        /// refuses to bring it back. Each step has its own try, so a failure in the first does not
        /// skip the second.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                if (m_queueMacros.IsValueCreated)
                {
                    m_queueMacros.Value.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                if (m_bClangServerToAllocationCallback)
                {
                    m_bClangServerToAllocationCallback = false;
                    m_bServerShutdown = true;
                    // unregister our callback to not attempt restarting a killed server during VS exit
                    InvokeOnServer.UnregisterServerRestartingCallback(EnhancedMacroServerName);
                    vaIPCnet.Client.StopServerInstance(EnhancedMacroServerName, true);
                }
            }
            catch
            {
            }
        }
    }
}

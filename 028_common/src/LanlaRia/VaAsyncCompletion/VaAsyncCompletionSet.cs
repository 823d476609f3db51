/*
 * Adapts an async-completion session from the Visual Studio editor to the older IVsCompletionSet
 * interface, so a host that asks by index for text, glyphs, descriptions and commits is served
 * from a fixed snapshot of computed items. The constructor stores the session and a
 * CompletionItemList and prepares a static image list scaled to the view's DPI. GetDisplayText
 * adds to that list as new icon monikers appear, and GetImageList hands out its handle.
 * Descriptions are fetched synchronously with a short timeout and cached on each item as text.
 * OnCommit tries the commit managers in priority order and otherwise replaces the span text.
 * Dismiss ends the session, after which text, extent, best-match and commit requests return
 * failure codes.
 */
using System;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;

using VsText = Microsoft.VisualStudio.Text;
using AsyncCompletion = Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;

namespace DradaVia.VisualAssist.LanlaRia
{
    /// <summary>
    /// Every index-based member checks its index against the list snapshot, logs exceptions and
    /// returns an HRESULT rather than throwing into the native host.
    /// </summary>
    class AsyncCompletionSet : IVsCompletionSet
    {
        private readonly VaAsyncCompletionService _completionService;

        #region Helpers

        /// <summary>
        /// Resource image list and map from image id to image index
        /// </summary>
        private static readonly ImageList _imageList = new ImageList();
        /// <summary>
        /// Both lists are static, so every completion set shares them. Image i in _imageList
        /// belongs to moniker i here, because GetDisplayText always appends to both lists together,
        /// and the glyph index handed to the host is this position.
        /// </summary>
        private static readonly List<Microsoft.VisualStudio.Imaging.Interop.ImageMoniker> _imageListSourceTokens = new List<Microsoft.VisualStudio.Imaging.Interop.ImageMoniker>();

        private class NativeMethods
        {
            [DllImport("User32.dll")]
            internal static extern short GetKeyState(Keys nVirtualKey);
        }

        /// <summary>
        /// Returns true if a key is pressed
        /// </summary>
        internal static bool IsKeyDown(Keys key)
        {
            // GetKeyState sets the high-order bit when the key is down, so masking with 0x8000
            // tests only that bit and ignores the toggle bit in the low-order position.
            return ((NativeMethods.GetKeyState(key) & 0x8000) != 0);
        }

        /// <summary>
        /// Uses the vertical DPI of the element. Any exception from the helper yields 96, the
        /// unscaled value, so image sizing and image requests still get a usable number.
        /// </summary>
        private int GetWindowsDpi(System.Windows.Media.Visual element)
        {
            try
            {
                System.Windows.Vector vector = VaWPFTheming.DpiHelper.GetDpi(element, true, true);
                return (int)vector.Y;
            }
            catch
            {
            }
            return 96;
        }

        #endregion

        /// <summary>
        /// Key under which a description, once turned into a string, is cached in the completion
        /// item's property bag, so that later GetDescriptionText calls skip the async fetch.
        /// </summary>
        private const string DescriptionPropertyName = "_va_description";

        /// <summary>
        /// These values fill the ImageAttributes that the constructor and GetDisplayText pass to
        /// the image service, so images fetched at either point come out alike.
        /// </summary>
        private const uint ImageDataFormat = 2u;
        private const uint ImageTypeBitmap = (uint)_UIImageType.IT_Bitmap;
        private const uint ImageAttributeFlags = 15u;
        private const uint SelectBestMatchFlag = 1u;

        private readonly IVsImageService2 _imageService;
        private readonly JoinableTaskContext _joinableTaskContext;
        private readonly IEnumerable<Lazy<AsyncCompletion.IAsyncCompletionCommitManager>> _commitManagers;
        /// <summary>
        /// Set only by Dismiss. Once true, text, extent, best-match and commit requests stop
        /// touching the list and the session.
        /// </summary>
        private bool _dismissed;
        /// <summary>
        /// Fixed snapshot of items taken when the set is built. Every iIndex the host passes refers
        /// to a position in this list.
        /// </summary>
        private readonly CompletionItemList _list;
        /// <summary>
        /// Becomes null after Dismiss, which is why callers go through GetSession and test it for
        /// null.
        /// </summary>
        private AsyncCompletion.IAsyncCompletionSession _session;

        internal AsyncCompletion.IAsyncCompletionSession GetSession()
        {
            return _session;
        }

        internal void SetSession(AsyncCompletion.IAsyncCompletionSession value)
        {
            _session = value;
        }

        /// <summary>
        /// Must run on the UI thread. When the view is a WPF view and an image service exists, the
        /// shared image list is resized for this view's DPI. That step only runs when the scaled
        /// size differs from the current one, so sets created at the same DPI reuse the images
        /// already loaded.
        /// </summary>
        internal AsyncCompletionSet(VaAsyncCompletionService completionService, AsyncCompletion.IAsyncCompletionSession session, CompletionItemList list, JoinableTaskContext joinableTaskContext, IEnumerable<Lazy<AsyncCompletion.IAsyncCompletionCommitManager>> commitManagers, IVsImageService2 imageService)
        {
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");

            _completionService = completionService;
            SetSession(session);
            _list = list;
            _imageService = imageService;

            _joinableTaskContext = joinableTaskContext;
            _commitManagers = commitManagers;

            if (_imageService != null)
            {
                if ((session.TextView as IWpfTextView) is IWpfTextView textView)
                {
                    int dpi = GetWindowsDpi(textView.VisualElement);

                    // The 16-pixel logical icon is scaled by DPI. For example 120 DPI gives
                    // 120/96*16 = 20, so a 20x20 list, and 144 DPI gives 24x24.
                    Size imageSize = new Size((int)Math.Round(dpi / 96d * 16d),
                                              (int)Math.Round(dpi / 96d * 16d));

                    // Changing ImageSize invalidates the existing bitmaps, so the images are
                    // cleared first and then fetched again at the new size.
                    if (_imageList.ImageSize != imageSize)
                    {
                        _imageList.Images.Clear();
                        _imageList.ImageSize = imageSize;
                        _imageList.ColorDepth = ColorDepth.Depth32Bit;
                        if (_imageService != null)
                        {
                            Microsoft.VisualStudio.Imaging.Interop.ImageAttributes attr = new Microsoft.VisualStudio.Imaging.Interop.ImageAttributes()
                            {
                                Dpi = dpi,
                                Format = ImageDataFormat,
                                ImageType = ImageTypeBitmap,
                                LogicalHeight = 16,
                                LogicalWidth = 16,
                                StructSize = Marshal.SizeOf(typeof(Microsoft.VisualStudio.Imaging.Interop.ImageAttributes)),
                                Flags = ImageAttributeFlags
                            };

                            // Fetches every moniker already known again, in its stored order, so
                            // the glyph indices handed out earlier keep pointing at the same
                            // icons.
                            foreach (Microsoft.VisualStudio.Imaging.Interop.ImageMoniker moniker in _imageListSourceTokens)
                            {
                                IVsUIObject image = _imageService.GetImage(moniker, attr);
                                if (image != null)
                                {
                                    image.get_Data(out object var);
                                    Bitmap pic = var as Bitmap;
                                    if (pic != null)
                                        _imageList.Images.Add(pic);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports that the initial extent is known, so the host asks GetInitialExtent for the span
        /// being completed.
        /// </summary>
        public uint GetFlags()
        {
            return (uint)_CompletionSetFlags.CSF_INITIALEXTENTKNOWN;
        }

        /// <summary>
        /// Count of the snapshot taken at construction. It does not change when the session's items
        /// are recomputed.
        /// </summary>
        public int GetCount()
        {
            return _list.GetCount2();
        }

        /// <summary>
        /// Returns the text and a glyph index into the shared image list for one item. A moniker
        /// seen before reuses its cached index. A new moniker is fetched at the current DPI and
        /// appended to both static lists, so its index equals the image count before the append.
        /// </summary>
        public int GetDisplayText(int iIndex, out string ppszText, int[] piGlyph)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDisplayText));

            try
            {
                if (!_dismissed && iIndex >= 0 && iIndex < _list.GetCount2())
                {
                    var item = _list.GetItem(iIndex);

                    ppszText = item.DisplayText;
                    // Items with no display text fall back to their filter text, so the host still
                    // has a label to show.
                    if (string.IsNullOrEmpty(ppszText))
                        ppszText = item.FilterText;

                    // Glyph 0 is also the result when no image can be produced, so an item without
                    // an icon and one whose image failed look the same to the host.
                    if (item.Icon == null)
                    {
                        piGlyph[0] = 0;
                        return VSConstants.S_OK;
                    }

                    Microsoft.VisualStudio.Imaging.Interop.ImageMoniker moniker = item.Icon.ImageId.ToImageMoniker();

                    // ImageMoniker is a struct, so IndexOf matches by value: same guid and id.
                    // Each distinct icon is therefore stored only once.
                    int index = _imageListSourceTokens.IndexOf(moniker);
                    if (index >= 0)
                    {
                        piGlyph[0] = index;
                        return VSConstants.S_OK;
                    }
                    else
                    {
                        if (_imageService != null)
                        {
                            // The session may already be gone here. The null-conditional chain
                            // then passes null, and GetWindowsDpi's fallback supplies 96.
                            int dpi = GetWindowsDpi((GetSession()?.TextView as IWpfTextView)?.VisualElement);
                            Microsoft.VisualStudio.Imaging.Interop.ImageAttributes attr = new Microsoft.VisualStudio.Imaging.Interop.ImageAttributes()
                            {
                                Dpi = dpi,
                                Format = ImageDataFormat,
                                ImageType = ImageTypeBitmap,
                                LogicalHeight = 16,
                                LogicalWidth = 16,
                                StructSize = Marshal.SizeOf(typeof(Microsoft.VisualStudio.Imaging.Interop.ImageAttributes)),
                                Flags = ImageAttributeFlags
                            };

                            IVsUIObject image = _imageService.GetImage(moniker, attr);
                            if (image != null)
                            {
                                image.get_Data(out object var);
                                Bitmap pic = var as Bitmap;
                                if (pic != null)
                                {
                                    // Taking the count before Add makes the new image's index, for
                                    // example 7 when 7 images exist, equal to the position the
                                    // moniker gets in the token list.
                                    index = _imageList.Images.Count;
                                    _imageList.Images.Add(pic);
                                    _imageListSourceTokens.Add(moniker);
                                    piGlyph[0] = index;
                                    return VSConstants.S_OK;
                                }
                            }
                        }
                        // Reached when there is no image service, or the service returns no
                        // bitmap.
                        piGlyph[0] = 0;
                        return VSConstants.S_OK;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            // Reached for a dismissed set, an out-of-range index or an exception. piGlyph[0] is
            // written here too, so the host never reads an unset glyph.
            ppszText = "";
            piGlyph[0] = 0;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Hands out the handle of the static list. It reflects whatever images all sets have added
        /// so far, not only this set's.
        /// </summary>
        public int GetImageList(out IntPtr phImages)
        {
            phImages = _imageList.Handle;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Caps text at length characters, counting the "..." suffix. With the default 30, a
        /// 40-character string becomes its first 27 characters plus "...". Lengths below 5 are
        /// raised to 5, and null passes through.
        /// </summary>
        static string Truncate(string text, int length = 30)
        {
            if (text == null)
                return text;

            if (length < 5)
                length = 5;

            if (text.Length > length)
                return text.Substring(0, length - 3) + "...";

            return text;
        }

        /// <summary>
        /// Joins the text of every run in order, with Unicode format characters removed.
        /// </summary>
        static string GetClassifiedTextElementString(Microsoft.VisualStudio.Text.Adornments.ClassifiedTextElement elem)
        {
            var sb = new StringBuilder();
            foreach (var item in elem.Runs)
            {
                AppendTextWithoutControlCharacters(sb, item.Text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts each classified text element on its own line. Other elements, nested containers
        /// included, are not descended into; only their ToString output is used, and only when it
        /// is more than the type name.
        /// </summary>
        static string GetContainerElementString(Microsoft.VisualStudio.Text.Adornments.ContainerElement container)
        {
            var sb = new StringBuilder();
            foreach (var item in container.Elements)
            {
                // Nested ContainerElements fall into the else branch, so their inner text is lost
                // unless their ToString yields it.
                if (item is Microsoft.VisualStudio.Text.Adornments.ClassifiedTextElement elem)
                {
                    sb.AppendLine(GetClassifiedTextElementString(elem));
                }
                else
                {
                    // HACK: There's no ToString override for ImageElement, but we get the namespace back
                    //       from getting the object type's fullname instead.
                    string imageElementTypeName = item.GetType().ToString();
                    string itemName = item.ToString();
                    if (string.CompareOrdinal(imageElementTypeName, itemName) != 0)
                    {
                        sb.AppendLine(itemName);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns a description object of unknown type into plain text by trying, in order: editor
        /// adornment elements, a TextBlock, a ContentControl holding a TextBlock, IConvertible, a
        /// TypeConverter that can produce a string, and finally ToString. Null, an object with no
        /// string form, or an exception yields an empty string.
        /// </summary>
        static string GetGenericDescriptionString(object description)
        {
            // Microsoft's Intellisense tooltips are likely UIElements, but in text-only scenarios we need a string:
            try
            {
                if (description != null)
                {
                    if (description is Microsoft.VisualStudio.Text.Adornments.ContainerElement container)
                        return GetContainerElementString(container);

                    if (description is Microsoft.VisualStudio.Text.Adornments.ClassifiedTextElement elem)
                        return GetClassifiedTextElementString(elem);

                    // Only Run inlines contribute. Other inline kinds such as line breaks or spans
                    // are skipped, so their text does not appear.
                    if (description is System.Windows.Controls.TextBlock)
                    {
                        var tb = description as System.Windows.Controls.TextBlock;
                        var sb = new StringBuilder();
                        foreach (var item in tb.Inlines)
                        {
                            if (item is Run r)
                                AppendTextWithoutControlCharacters(sb, r.Text);
                        }
                        return sb.ToString();
                    }

                    // A ContentControl whose content is not a TextBlock falls through to the
                    // general conversions below.
                    if (description is System.Windows.Controls.ContentControl)
                    {
                        if ((description as System.Windows.Controls.ContentControl).Content is System.Windows.Controls.TextBlock)
                        {
                            var tb = (description as System.Windows.Controls.ContentControl).Content as System.Windows.Controls.TextBlock;
                            var sb = new StringBuilder();
                            foreach (var item in tb.Inlines)
                            {
                                if (item is Run r)
                                    AppendTextWithoutControlCharacters(sb, r.Text);
                            }
                            return sb.ToString();
                        }
                    }

                    // HACK: There's no IConvertible implementation for TextBlock, but we get the
                    //       object's name instead. So TextBlocks can't use the below:

                    if (description is IConvertible convertible)
                        return Convert.ToString(convertible);

                    // The converter step comes after IConvertible. A converter that can produce a
                    // string returns its text even if that is only the type name.
                    var converter = TypeDescriptor.GetConverter(description);
                    if (converter != null && converter.CanConvertTo(typeof(string)))
                        return converter.ConvertToString(description);

                    // To make it easier to identify UIElements in the future, when there's no string representation
                    // we display the UIElement name:
                    string descriptionObjectTypeName = description.GetType().ToString();
                    // When ToString just gives back the full type name there is no useful text, so
                    // the method falls through to an empty string.
                    string descriptionToString = description.ToString();
                    if (string.CompareOrdinal(descriptionObjectTypeName, descriptionToString) != 0)
                        return descriptionToString;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// A cached string is returned at once. Otherwise the item's source is asked for the
        /// description synchronously on the UI thread, with at most 200 ms to respond. A dismissed
        /// set, an out-of-range index or an exception returns E_INVALIDARG with an empty string.
        /// </summary>
        public int GetDescriptionText(int iIndex, out string pbstrDescription)
        {
            pbstrDescription = null;
            try
            {
                if (!_dismissed && iIndex >= 0 && iIndex < _list.GetCount2())
                {
                    var item = _list.GetItem(iIndex);

                    // TryGetProperty writes the cached value straight into the out parameter, so a
                    // hit needs no more work.
                    if (item.Properties.TryGetProperty(DescriptionPropertyName, out pbstrDescription))
                        return VSConstants.S_OK;

                    object value = null;
                    // JoinableTaskFactory.Run blocks until the lambda completes while letting work
                    // that needs the UI thread go on, which keeps this synchronous COM call from
                    // deadlocking.
                    _joinableTaskContext.Factory.Run(async () =>
                    {
                        using (var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
                        {
                            value = await item.Source.GetDescriptionAsync(GetSession(), item, cancellationTokenSource.Token);
                        }
                    });

                    // A null description is reported as empty and is not cached, so the next
                    // request asks the source again.
                    if (value == null)
                    {
                        pbstrDescription = "";
                        return VSConstants.S_OK;
                    }

                    // A string result is cached as it is. Any other object is converted once and
                    // the converted text is cached, so later calls skip both the fetch and the
                    // conversion.
                    pbstrDescription = value as string;
                    if (pbstrDescription != null)
                    {
                        item.Properties.AddProperty(DescriptionPropertyName, pbstrDescription);
                        return VSConstants.S_OK;
                    }

                    pbstrDescription = GetGenericDescriptionString(value);
                    item.Properties.AddProperty(DescriptionPropertyName, pbstrDescription);
                    return VSConstants.S_OK;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            // Runs for a dismissed set, an out-of-range index, or when the fetch or conversion
            // throws. Throwing includes the 200 ms timeout if the source honors its token.
            pbstrDescription = "";
            return VSConstants.E_INVALIDARG;
        }

        /// <summary>
        /// Strip out any unicode formatting characters. Some completion sources include these
        /// in TextBlocks, and there's also a set of "ltr" formatting characters that get included sometimes
        /// </summary>
        private static void AppendTextWithoutControlCharacters(StringBuilder sb, string text)
        {
            // Characters in UnicodeCategory.Format, such as direction marks, are dropped. All
            // other characters, line breaks included, are kept.
            foreach (char c in text)
            {
                if (UnicodeCategory.Format != char.GetUnicodeCategory(c))
                    sb.Append(c);
            }
        }

        /// <summary>
        /// Converts the session's tracking span into a line number and columns on the buffer's
        /// current snapshot. Both columns are measured from the start of the line that holds the
        /// span's start. For example, a line starting at position 100 and a span covering 104 to
        /// 107 give start column 4 and end column 7.
        /// </summary>
        public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol)
        {
            try
            {
                if (!_dismissed && GetSession() != null)
                {
                    var widget = GetSession().ApplicableToSpan;
                    var snapshot = widget.TextBuffer.CurrentSnapshot;
                    var span = widget.GetStartPoint(snapshot);
                    var end = widget.GetEndPoint(snapshot);
                    // Only the start point's line is looked up. A span crossing a line break gives
                    // an end column past that line's length.
                    var line = snapshot.GetLineFromPosition(span.Position);
                    piLine = line.LineNumber;
                    piStartCol = span - line.Extent.Start;
                    piEndCol = end - line.Extent.Start;
                    return VSConstants.S_OK;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            piLine = 0;
            piStartCol = 0;
            piEndCol = 0;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Always reports the computed selection as the best match, whatever the typed text is. The
        /// host gets E_FAIL when the list is empty or nothing is selected.
        /// </summary>
        public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags)
        {
            pdwFlags = 0U;
            try
            {
                if (!_dismissed && _list != null)
                {
                    if (_list.GetCount2() > 0 && _list.GetSelectedIndex() >= 0)
                    {
                        // Under soft selection the soft index equals the selected index, so the
                        // flag stays clear. Otherwise the soft index is -1, the flag is set, and
                        // for example selected index 3 against soft -1 returns 3 with
                        // SelectBestMatchFlag.
                        if (_list.GetSoftIndex() != _list.GetSelectedIndex())
                        {
                            pdwFlags |= SelectBestMatchFlag;
                            // Clearing the soft index means the flag is also set on every later
                            // call for this set, even when it started as a soft selection.
                            _list.SetSoftIndex(-1);
                        }

                        piIndex = _list.GetSelectedIndex();

                        return VSConstants.S_OK;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            piIndex = 0;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Compares ordinally against the span mapped onto the current snapshot, so edits a commit
        /// manager has just made are seen. A failure to map the span counts as modified.
        /// </summary>
        private static bool IsSessionTextUnmodified(VsText.ITextBuffer textBuffer, VsText.ITrackingSpan applicableToSpan, string text)
        {
            // it's important to check against the current snapshot, not our session's snapshot
            try
            {
                // The session's original snapshot would still show the pre-commit text and give
                // the wrong answer.
                var applicableSpan = applicableToSpan.GetSpan(textBuffer.CurrentSnapshot);
                string currentText = applicableSpan.GetText();
                return text.Equals(currentText, StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Ensures the applicable span on the current snapshot holds exactly text. A single buffer
        /// edit replaces it only when it differs, so an already completed word is not edited again.
        /// </summary>
        private static void ReplaceSessionTextIfNeeded(VsText.ITextBuffer textBuffer, VsText.ITrackingSpan applicableToSpan, string text)
        {
            try
            {
                var span = applicableToSpan.GetSpan(textBuffer.CurrentSnapshot);
                if (text.Equals(span.GetText(), StringComparison.Ordinal))
                    return;

                // Disposing the edit without Apply discards it. Apply is what commits the
                // replacement to the buffer.
                using (var edit = textBuffer.CreateEdit())
                {
                    edit.Replace(span, text);
                    edit.Apply();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Sets a flag on any change to the buffer, raised through ChangedHighPriority so it is set
        /// before normal-priority handlers run. Dispose must be called to detach the handler from
        /// the buffer.
        /// </summary>
        private class ChangeTracker : IDisposable
        {
            VsText.ITextBuffer _textBuffer;
            private bool _changed;

            public ChangeTracker(VsText.ITextBuffer textBuffer)
            {
                _textBuffer = textBuffer;
                _textBuffer.ChangedHighPriority += OnTextChangedHighPriority;
            }

            public void Dispose()
            {
                _textBuffer.ChangedHighPriority -= OnTextChangedHighPriority;
            }

            public bool GetChanged()
            {
                return _changed;
            }

            public void SetChanged(bool value)
            {
                _changed = value;
            }

            void OnTextChangedHighPriority(object sender, VsText.TextContentChangedEventArgs args)
            {
                SetChanged(true);
            }
        }

        /// <summary>
        /// Snapshot of the computed items together with the selected index and the soft-selection
        /// index.
        /// </summary>
        internal class CompletionItemList
        {
            private IList<AsyncCompletion.Data.CompletionItem> _items;
            /// <summary>
            /// Is -1 when the computed selection is absent from the items, since IndexOf then
            /// returns -1. GetBestMatch treats that as nothing selected.
            /// </summary>
            private readonly int _selectedIndex = -1;
            /// <summary>
            /// Equals the selected index only when the computation used soft selection. Otherwise
            /// it stays -1, and GetBestMatch can reset it to -1.
            /// </summary>
            private int _softIndex = -1;

            public CompletionItemList(AsyncCompletion.Data.ComputedCompletionItems computedItems)
            {
                // Copies the items into a list, so later changes to the computed sequence do not
                // move the indices the host uses.
                _items = computedItems.Items.ToList();
                _selectedIndex = _items.IndexOf(computedItems.SelectedItem);
                if (computedItems.UsesSoftSelection)
                    SetSoftIndex(GetSelectedIndex());
            }

            public int GetCount2()
            {
                return _items.Count;
            }

            public int GetSelectedIndex()
            {
                return _selectedIndex;
            }

            public int GetSoftIndex()
            {
                return _softIndex;
            }

            public void SetSoftIndex(int value)
            {
                _softIndex = value;
            }

            /// <summary>
            /// Returns null rather than throwing for an out-of-range index. OnCommit checks for
            /// that null.
            /// </summary>
            public AsyncCompletion.Data.CompletionItem GetItem(int index)
            {
                if (index >= 0 && index < _items.Count)
                    return _items[index];
                return null;
            }
        }

        /// <summary>
        /// Writes the message and stack trace to the extension's log. Callers then carry on with a
        /// failure return instead of rethrowing.
        /// </summary>
        private static void LogException(Exception ex)
        {
            string log = "ERROR: VaAsyncCompletionSet Exception Caught:\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n";
            VaManagedService.Get().WriteToLog(log);
        }

        /// <summary>
        /// Gets the applicable commit managers in order of priority
        /// with managers based on the same assembly as item.Source getting prioritized
        /// </summary>
        private AsyncCompletion.IAsyncCompletionCommitManager[] GetApplicableCommitManagersInOrder(AsyncCompletion.Data.CompletionItem item)
        {
            // Managers from the same assembly as the item's source go first, then all others in
            // their original order. For example, with managers A, B and C where only C shares the
            // source's assembly, the result is C, A, B.
            List<AsyncCompletion.IAsyncCompletionCommitManager> firstPriority = new List<AsyncCompletion.IAsyncCompletionCommitManager>();
            List<AsyncCompletion.IAsyncCompletionCommitManager> secondPriority = new List<AsyncCompletion.IAsyncCompletionCommitManager>();
            // With no source there is no assembly to match, so every manager goes into the second
            // group.
            System.Reflection.Assembly sourceItemsManagerAssembly = item.Source?.GetType().Assembly;
            foreach (var commitManager in _commitManagers)
            {
                try
                {
                    // Lazy.Value may create the manager and throw. That manager is skipped and the
                    // rest are still ranked.
                    var commitManagerInstance = commitManager.Value;
                    if (commitManagerInstance != null)
                    {
                        // If the assemblies match, it is probable that the commitManager was created for the particular source item's source
                        // and really should be prioritized over others.
                        if (sourceItemsManagerAssembly != null && commitManagerInstance.GetType().Assembly == sourceItemsManagerAssembly)
                            firstPriority.Add(commitManagerInstance);
                        else
                            secondPriority.Add(commitManagerInstance);
                    }
                }
                catch { }
            }
            // When several managers share the assembly, the first one whose namespace equals the
            // item type's namespace is moved to the front. The others keep their relative order.
            if (firstPriority.Count > 1)
            {
                // We have multiple with the same assembly type, we attempt to find in that list which to put before the others
                // We use a best guess strategy and try matching namespaces
                string itemNameSpace = item.GetType().Namespace;
                for (int i = 0; i < firstPriority.Count; i++)
                {
                    if (string.Equals(itemNameSpace, firstPriority[i].GetType().Namespace))
                    {
                        if (i > 0)
                        {
                            // Move to the begining
                            var entry = firstPriority[i];
                            firstPriority.RemoveAt(i);
                            firstPriority.Insert(0, entry);
                        }
                        break;
                    }
                }
            }
            // The first group is placed ahead of the second, which becomes the final ordering.
            if (firstPriority.Count > 0)
                secondPriority.InsertRange(0, firstPriority);
            return secondPriority.ToArray();
        }

        /// <summary>
        /// When cCommit is 0, the live key state tells Tab from Enter. If neither is down, the
        /// result stays '\0'.
        /// </summary>
        private char GetChar(ushort cCommit)
        {
            // Tab or Enter pass 0 in cCommit; any other commit character
            // is passed as its Unicode value.
            if (cCommit == 0)
            {
                if (IsKeyDown(Keys.Tab))
                    return '\t';
                if (IsKeyDown(Keys.Enter))
                    return '\r';
            }
            return (char)cCommit;
        }

        /// <summary>
        /// Builds the candidate commit characters and offers them to each commit manager in
        /// priority order within a shared one-second budget. The first manager that reports the
        /// commit as finished ends the call with S_OK. If none does before the budget runs out, the
        /// span is set to the item's insert text. pbstrCompleteWord is always empty, so the text is
        /// inserted by the managers or by that replacement.
        /// </summary>
        public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord)
        {
            if (!_dismissed && GetSession() != null)
            {
                if (iIndex >= 0 && iIndex < _list.GetCount2())
                {
                    try
                    {
                        // The same token is shared by all managers and all characters, so the one
                        // second covers the whole commit, not each attempt.
                        using (System.Threading.CancellationTokenSource token = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(1000))) // Timebox this async call, we should not take long
                        {
                            var item = _list.GetItem(iIndex);
                            // Protect against a null item, otherwise we crash the host
                            if (item == null)
                            {
                                pbstrCompleteWord = string.Empty;
                                return VSConstants.E_INVALIDARG;
                            }

                            pbstrCompleteWord = string.Empty;

                            List<char> commitChars = new List<char>();

                            // The raw value goes first, so a manager sees exactly what the host
                            // passed. For Enter the list becomes '\0', '\r', '\t'; for Tab it is
                            // '\0', '\t'; for ';' it is just ';'.
                            commitChars.Add((char)cCommit);

                            char wpfChar = GetChar(cCommit);
                            if (!commitChars.Contains(wpfChar))
                            {
                                commitChars.Add(wpfChar);
                            }
                            // Enter also offers Tab, so a manager that only commits on Tab can
                            // still handle an Enter commit.
                            if (wpfChar == '\r' || wpfChar == '\t')
                            {
                                if (!commitChars.Contains('\t'))
                                {
                                    commitChars.Add('\t');
                                }
                            }
                            // Ordered so the manager most likely to belong to the item's source is
                            // tried first.
                            var applicableCommitManager = GetApplicableCommitManagersInOrder(item);

                            for (int mIndex = 0; mIndex < applicableCommitManager.Length; mIndex++)
                            {
                                // A manager that returns true has finished the commit or cancelled
                                // it. Either way, no further manager and no fallback replacement
                                // runs.
                                if (TryCommitManager(applicableCommitManager[mIndex], token, ref commitChars, item))
                                    return VSConstants.S_OK;
                                // After a timeout, trying more managers or replacing the text is
                                // skipped, and the method returns E_INVALIDARG.
                                if (token.IsCancellationRequested)
                                    break; // No need to attempt other commit managers, we for some reason failed with this one
                            }

                            // Reached when no manager took the commit. The span text is set to the
                            // item's insert text directly.
                            if (!token.IsCancellationRequested)
                            {
                                ReplaceSessionTextIfNeeded(GetSession().ApplicableToSpan.TextBuffer, GetSession().ApplicableToSpan, item.InsertText);
                                return VSConstants.S_OK;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }
            }

            pbstrCompleteWord = string.Empty;
            return VSConstants.E_INVALIDARG;
        }

        /// <summary>
        /// Returns true when this manager has settled the commit, so the caller should stop. That
        /// covers a cancelled commit, a timeout, a non-default behavior, a changed buffer, span
        /// text already equal to the insert text, or at least one character handled. Returns false
        /// when the first unhandled character is met, and then the next manager is tried.
        /// </summary>
        private bool TryCommitManager(AsyncCompletion.IAsyncCompletionCommitManager applicableCommitManager, System.Threading.CancellationTokenSource token, ref List<char> commitChars, AsyncCompletion.Data.CompletionItem item)
        {
            if (applicableCommitManager == null)
                return false;

            try
            {
                VsText.ITextBuffer textBuffer = GetSession().ApplicableToSpan.TextBuffer;
                if (textBuffer != null)
                {
                    int handledCount = 0;
                    // The version is captured before any TryCommit, so a later edit to the buffer
                    // by the manager is detected by its reiterated version number.
                    VsText.ITextVersion oldVersion = textBuffer.CurrentSnapshot.Version;
                    // Characters are tried in list order, and the loop ends at the first one that
                    // settles the result.
                    foreach (var ch in commitChars)
                    {
                        var completionCommandHandler = applicableCommitManager.TryCommit(GetSession(), textBuffer, item, ch, token.Token);
                        // A cancelled commit is reported as handled, which stops the caller from
                        // trying other managers or replacing the text.
                        if (completionCommandHandler.Behavior == AsyncCompletion.Data.CommitBehavior.CancelCommit || token.IsCancellationRequested)
                            return true;

                        // An unhandled character means this manager does not take the commit; the
                        // result is false even if earlier characters were handled.
                        if (!completionCommandHandler.IsHandled)
                            return false;

                        // Any of these means the commit took effect: a non-default behavior was
                        // requested, the buffer was edited, or the span already reads the insert
                        // text.
                        if (completionCommandHandler.Behavior != AsyncCompletion.Data.CommitBehavior.None || oldVersion.ReiteratedVersionNumber != textBuffer.CurrentSnapshot.Version.ReiteratedVersionNumber
                            || IsSessionTextUnmodified(textBuffer, GetSession().ApplicableToSpan, item.InsertText))
                            return true;

                        ++handledCount;
                    }

                    // Handled characters that changed nothing still count as a commit by this
                    // manager, so the fallback replacement is skipped.
                    if (handledCount > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// The session is dismissed only if it is still open, and the finally block marks this set
        /// dismissed and drops the session even when that call throws.
        /// </summary>
        public void Dismiss()
        {
            try
            {
                var session = GetSession();
                if (session != null)
                {
                    if (!session.IsDismissed)
                        session.Dismiss();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                // Setting the flag before clearing the session means that later text, extent,
                // best-match and commit requests fail at their _dismissed or null-session checks.
                _dismissed = true;
                SetSession(null);
            }
        }
    }
}

/*
 * Adapts an async completion session and its presentation view model to the older IVsCompletionSet
 * interface, so a consumer of that interface can list items, glyphs and descriptions and commit a
 * choice. Init must run first, on the UI thread: it stores the session, presentation and image
 * service, raises a reference count kept in the session's property bag, and fills a static image
 * list shared by every instance with one bitmap per distinct item icon. GetDisplayText turns each
 * item's ImageId into an index into that list. GetDescriptionText fetches descriptions and caches
 * them on the item. OnCommit finishes through the session, a direct buffer edit or the presenter,
 * and Dismiss closes the session only when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using DradaVia.VisualAssist.LanlaRia;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Forms;
using System.Threading;

namespace DradaVia.VisualAssist.LanlaRia
{
    public sealed class VaProxyCompletionSet16 : IVsCompletionSet
    {
        private CompletionPresentationViewModel m_presentation;
        private IAsyncCompletionSession m_session;
        private IVsImageService2 m_imageService2;
        /// <summary>
        /// Reused by Sanitize, which clears it before each use.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder(128);
        /// <summary>
        /// Presenter that created this proxy; OnCommit compares its selected text with the
        /// committed item and can raise its commit event instead of committing through the session.
        /// </summary>
        private CompletionPresenter m_vaCompletionSet;

        internal VaProxyCompletionSet16(CompletionPresenter _source)
        {
            m_vaCompletionSet = _source;
        }

        /// <summary>
        /// Returns the vertical DPI of the visual; if VisualTreeHelper throws, 96 is returned,
        /// which makes InitImageAttributes compute plain 16-pixel icons.
        /// </summary>
        int GetDpi(Visual visual)
        {
            try
            {
                DpiScale dpiScale = VisualTreeHelper.GetDpi(visual);
                return (int)dpiScale.PixelsPerInchY;
            }
            catch { }

            return 96;
        }

        /// <summary>
        /// Both lists are static and parallel: imageIdList[i] is the ImageId whose bitmap is
        /// imageList.Images[i], and GetDisplayText relies on this to turn an ImageId into a glyph
        /// index.
        /// </summary>
        static readonly ImageList imageList = new ImageList();
        static readonly List<ImageId> imageIdList = new List<ImageId>();

        /// <summary>
        /// Any null argument returns false before any field is set or the session count is raised;
        /// otherwise the result is that of InitImageAttributes.
        /// </summary>
        public bool Init(Microsoft.VisualStudio.Shell.Interop.IVsImageService2 imageService, IAsyncCompletionSession completionSession,
                                  CompletionPresentationViewModel presentation)
        {
            if (imageService == null || completionSession == null || presentation == null)
            {
                return false;
            }

            // caller ensures this runs in main thread
            ThreadHelper.ThrowIfNotOnUIThread("Init");

            m_session = completionSession;
            // Paired with the decrement in Dismiss, so several proxies can share one session
            // without closing it early.
            IncrementReferenceCount(m_session);

            m_presentation = presentation;
            m_imageService2 = imageService;

            return InitImageAttributes();
        }

        /// <summary>
        /// Succeeds only when the session's view is an IWpfTextView. Icon size scales 16 pixels by
        /// DPI/96, e.g. 144 DPI gives round(1.5*16) = 24, so 24x24, and 120 DPI gives 20x20.
        /// </summary>
        private bool InitImageAttributes()
        {
            if (m_imageService2 != null)
            {
                IWpfTextView wpf = m_session.TextView as IWpfTextView;

                if (wpf != null)
                {
                    int controlDpi = GetDpi(wpf.VisualElement);

                    System.Drawing.Size targetImageSize = new System.Drawing.Size(
                        (int)Math.Round((double)controlDpi / 96.0 * 16.0),
                        (int)Math.Round((double)controlDpi / 96.0 * 16.0)
                        );

                    // Bitmaps and ids are cleared together so the two lists stay parallel; when
                    // size and depth already match, icons loaded for earlier sessions are kept and
                    // reused.
                    if (imageList.ImageSize != targetImageSize || imageList.ColorDepth != ColorDepth.Depth32Bit)
                    {
                        imageIdList.Clear();
                        imageList.Images.Clear();
                        imageList.ImageSize = targetImageSize;
                        imageList.ColorDepth = ColorDepth.Depth32Bit;
                    }

                    if (m_imageService2 != null)
                    {
                        // build list of images
                                               
                        Lazy<ImageAttributes> imageAttributes = new Lazy<ImageAttributes>(() => new ImageAttributes
                        {
                            Dpi = controlDpi,
                            Format = (uint)_UIDataFormat.DF_WinForms,
                            ImageType = (uint)_UIImageType.IT_Bitmap,
                            LogicalHeight = 16,
                            LogicalWidth = 16,
                            StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
                            Flags = (uint)_ImageAttributesFlags.IAF_RequiredFlags
                        });

                        // The attributes object is built lazily, only when the first new icon must
                        // be fetched, asking for 16x16 logical pixels at the control's DPI as a
                        // WinForms bitmap.
                        foreach (var item in m_presentation.Items)
                        {
                            if (item.CompletionItem.Icon == null)
                            {
                                continue; // no icon to add
                            }

                            ImageId imageId = item.CompletionItem.Icon.ImageId;

                            // Linear search; skipping known ids keeps each ImageId in the list
                            // once.
                            if (imageIdList.IndexOf(imageId) >= 0)
                            {
                                continue; // already in image list
                            }

                            Microsoft.VisualStudio.Imaging.Interop.ImageMoniker imageMoniker =
                                new Microsoft.VisualStudio.Imaging.Interop.ImageMoniker
                                {
                                    Guid = imageId.Guid,
                                    Id = imageId.Id
                                };

                            // produces Win32 bitmap images, icons for image list
                            IVsUIObject bitmapObject = m_imageService2.GetImage(imageMoniker, imageAttributes.Value);

                            if (bitmapObject != null)
                            {
                                // An id is recorded only when a Bitmap is obtained, so an icon the
                                // service cannot supply has no index and GetDisplayText falls back
                                // to glyph 0.
                                bitmapObject.get_Data(out object bitmap);

                                if (bitmap is System.Drawing.Bitmap b)
                                {
                                    imageList.Images.Add(b);
                                    imageIdList.Add(imageId);
                                }
                            }
                        }

                        // Returns true even if no icon was added.
                        return true;
                    }
                }
            }
            return false;
        }


        /////////////////////////////////////

        public uint GetFlags()
        {
            // The CSF_INITIALEXTENTKNOWN flag tells the caller to take the replaced span from
            // GetInitialExtent.
            return (uint)UpdateCompletionFlags.CSF_INITIALEXTENTKNOWN;
        }

        public int GetCount()
        {
            // The field is read once into a local so the null check and the length read use the
            // same object.
            var presentation = m_presentation;
            if (presentation == null)
            {
                return 0;
            }
            return presentation.Items.Length;
        }

        /// <summary>
        /// piGlyph must have at least one element, since it is written on every path. A found icon
        /// gives its list index, e.g. the third distinct id yields glyph 2. A null icon throws
        /// inside the inner try, which is caught, and then non-empty text still returns S_OK with
        /// glyph 0. Empty text, a bad index or a missing image service returns E_FAIL.
        /// </summary>
        public int GetDisplayText(int iIndex, out string ppszText, int[] piGlyph)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetDisplayText");

            try
            {
                if (m_presentation != null && iIndex >= 0)
                {
                    if (iIndex < m_presentation.Items.Length && m_imageService2 != null)
                    {
                        ppszText = "";
                        int imagePos = 0;
                        piGlyph[0] = 0;

                        try
                        {
                            var item = m_presentation.Items[iIndex];
                            ppszText = item.CompletionItem.DisplayText;

                            var imageId = item.CompletionItem.Icon.ImageId;

                            imagePos = imageIdList.IndexOf(imageId);

                            if (imagePos >= 0)
                            {
                                piGlyph[0] = imagePos;
                                return VSConstants.S_OK;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // Reached when the item has no icon or its id was never added to the list.
                        if (!string.IsNullOrEmpty(ppszText))
                        {
                            piGlyph[0] = 0;
                            return VSConstants.S_OK;
                        }
                    }
                }
            }
            catch
            {
                
            }

            ppszText = "";
            piGlyph[0] = 0;
            return VSConstants.E_FAIL;
        }

        public int GetImageList(out IntPtr phImages)
        {
            // Glyph indexes returned by GetDisplayText point into this shared list, so its
            // contents must not be reordered while a set is shown.
            phImages = imageList.Handle;
            return VSConstants.S_OK;
        }

        private string Sanitize(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            stringBuilder.Clear();
            stringBuilder.EnsureCapacity(input.Length);

            for (int i = 0; i < input.Length; ++i)
            {
                char character = input[i];

                if (char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.Format)
                {
                    stringBuilder.Append(character);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// The result is cached on the item under "VA_DESCRIPTION", so later calls for the same
        /// item skip the async source. A timeout or other exception reaches the outer catch and
        /// returns E_FAIL with an empty string, and nothing is cached.
        /// </summary>
        public int GetDescriptionText(int iIndex, out string pbstrDescription)
        {
            try
            {
                if (m_presentation != null && iIndex >= 0)
                {
                    if (iIndex < m_presentation.Items.Length && m_imageService2 != null)
                    {
                        CompletionItem item = m_presentation.Items[iIndex].CompletionItem;

                        if (item == null)
                        {
                            pbstrDescription = "";
                            return VSConstants.E_FAIL;
                        }

                        // A cached value is returned as stored, without being sanitized again.
                        if (item.Properties.TryGetProperty("VA_DESCRIPTION", out pbstrDescription))
                        {
                            return VSConstants.S_OK;
                        }

                        object description = null;

                        // Run blocks the caller until the async call completes while still letting
                        // work that it posts back to the main thread run; the token cancels after
                        // 1900 ms.
                        ThreadHelper.JoinableTaskFactory.Run(async () =>
                        {
                            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1900))) // completion description timeout
                            {
                                description = await item.Source.GetDescriptionAsync(m_session,
                                    item,
                                    cts.Token);
                            }
                        });

                        // A plain string result is sanitized and cached as is, even when empty.
                        if (description is string result)
                        {
                            result = Sanitize(result);
                            item.Properties["VA_DESCRIPTION"] = result;
                            pbstrDescription = result;
                            return VSConstants.S_OK;
                        }

                        // Other content types are flattened to plain text; a blank result is not
                        // cached, so the source will be asked again next time.
                        string r = VsQIContentHelper.ToPlainText(description, true, true);
                        if ( ! String.IsNullOrWhiteSpace(r))
                        {
                            r = Sanitize(r);
                            item.Properties["VA_DESCRIPTION"] = r;
                            pbstrDescription = r;
                            return VSConstants.S_OK;
                        }
                    }
                }
            }
            catch
            {
                
            }

            pbstrDescription = "";
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Converts the session's applicable span, taken in the buffer's current snapshot, into a
        /// line and columns measured from the start of the span's first line. E.g. a line starting
        /// at position 100 and a span over 104..107 gives columns 4 and 7. With no session, all
        /// outputs are 0 and E_FAIL is returned.
        /// </summary>
        public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol)
        {
            if (m_session != null)
            {
                ITextSnapshot textSnapshot = m_session.ApplicableToSpan.TextBuffer.CurrentSnapshot;
                SnapshotPoint triggerPoint = m_session.ApplicableToSpan.GetStartPoint(textSnapshot);
                SnapshotPoint endPoint = m_session.ApplicableToSpan.GetEndPoint(textSnapshot);
                ITextSnapshotLine textSnapshotLine = textSnapshot.GetLineFromPosition(triggerPoint.Position);

                piLine = textSnapshotLine.LineNumber;
                piStartCol = triggerPoint - textSnapshotLine.Extent.Start;
                piEndCol = endPoint - textSnapshotLine.Extent.Start;

                return VSConstants.S_OK;
            }

            piLine = 0;
            piStartCol = 0;
            piEndCol = 0;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// pszSoFar and iLength are not used; the answer comes from the presentation's selected
        /// index.
        /// </summary>
        public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags)
        {
            int returnCode = VSConstants.S_OK;
            piIndex = 0;

            if (m_presentation != null && m_presentation.SelectedItemIndex >= 0)
            {
                // presets views to reflect supplied item index
                piIndex = m_presentation.SelectedItemIndex;
                pdwFlags = 0;

                // GBM_SELECT is set only for a hard selection; a soft selection reports the index
                // with no flags.
                if (m_presentation.UseSoftSelection == false)
                {
                    pdwFlags = (uint)UpdateCompletionFlags.GBM_SELECT;
                }
            }
            else
            {
                // With no presentation or no selected item, index 0 is reported with E_FAIL.
                piIndex = 0;
                pdwFlags = 0;
                returnCode = VSConstants.E_FAIL;
            }

            return returnCode;
        }

        /// <summary>
        /// Does nothing when the span already holds exactly the text to commit (ordinal compare);
        /// otherwise a single edit replaces the span. Exceptions are logged and swallowed, so
        /// OnCommit still returns S_OK.
        /// </summary>
        static void InsertIntoBuffer(ITextBuffer textBuffer, ITrackingSpan applicableToSpan, string textToCommit)
        {
            try
            {
                SnapshotSpan span = applicableToSpan.GetSpan(textBuffer.CurrentSnapshot);
                if (textToCommit.Equals(span.GetText(), StringComparison.Ordinal))
                {
                    return;
                }

                using (ITextEdit textEdit = textBuffer.CreateEdit())
                {
                    textEdit.Replace(span, textToCommit);
                    textEdit.Apply();
                }
            }
            catch (Exception e)
            {
                VaCompletionUtils.DebugMsg("#VCS ERROR, Func: " + VaUtils.GetCallerName(nameof(InsertIntoBuffer)) + " Exception: " + e.Message);
                VaUtils.LogException(e);
            }
        }

        /// <summary>
        /// pszSoFar and fSelected are not used. A null presentation, an index out of range, a null
        /// item or a missing presenter returns E_FAIL with an empty word.
        /// </summary>
        public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord)
        {
            pbstrCompleteWord = string.Empty;
            if (m_presentation != null && iIndex >= 0)
            {
                if (iIndex < m_presentation.Items.Length)
                {
                    CompletionItem item = m_presentation.Items[iIndex].CompletionItem;
                    if (item != null && m_vaCompletionSet != null)
                    {
                        VaCompletionUtils.DebugMsg(string.Format("#VCS COMMIT index: {0} text: {1}", iIndex, item.DisplayText));
                        // When the presenter's selection differs from this item, the item is
                        // committed through the session if it supports operations and is still
                        // open, otherwise by writing its InsertText straight into the buffer.
                        if (m_vaCompletionSet.GetSelectedText() != item.DisplayText)
                        {
                            IAsyncCompletionSessionOperations operations = m_session as IAsyncCompletionSessionOperations;
                            if (operations != null && !m_session.IsDismissed)
                            {
                                VaCompletionUtils.DebugMsg("#VCS SESSION COMMITMENT " + item.DisplayText);
                                operations.SelectCompletionItem(item);
                                // The commit character is passed through as the typed character,
                                // and the commit call is not cancellable.
                                operations.Commit((char)cCommit, CancellationToken.None);
                                return VSConstants.S_OK;
                            }
                            else
                            {
                                VaCompletionUtils.DebugMsg("#VCS InsertIntoBuffer COMMITMENT " + item.DisplayText);
                                InsertIntoBuffer(m_session.TextView.TextBuffer, m_session.ApplicableToSpan, item.InsertText);
                                return VSConstants.S_OK;
                            }
                        }
                        else
                        {
                            // bypasses caller replacing entire word, selecting unconditionally matched entry 
                            VaCompletionUtils.DebugMsg("#VCS **PRESENTER** COMMITMENT " + item.DisplayText);
                            // When the texts match, the presenter raises its own commit event and
                            // pbstrCompleteWord stays empty.
                            m_vaCompletionSet.RaiseCommitRequested(new CompletionItemEventArgs(item));
                            return VSConstants.S_OK;
                        }
                    }
                }
            }
            return VSConstants.E_FAIL;
        }

        public void Dismiss()
        {
            // Only the last holder dismisses the session: e.g. two Init calls bring the count to
            // 2, the first Dismiss leaves 1, and the second reaches 0 and dismisses. A null
            // session yields 0, and the null-conditional call then does nothing.
            if (DecrementReferenceCount(m_session) <= 0)
            {
                m_session?.Dismiss();
            }
        }


        /// <summary>
        /// The counter lives in the owner's property bag as a singleton keyed by the CounterHolder
        /// type, so every proxy for one session shares it. Interlocked.Add makes the update atomic
        /// and returns the new value; a null owner returns 0.
        /// </summary>
        static int AddRef(IPropertyOwner propertyOwner, int offset)
        {
            if (propertyOwner != null)
            {
                var containingProperty = propertyOwner.Properties.GetOrCreateSingletonProperty(() => new CounterHolder());
                int newReferenceCount = Interlocked.Add(ref containingProperty.Value, offset);
                return newReferenceCount;
            }

            return 0;
        }

        static int IncrementReferenceCount(IPropertyOwner propertyOwner) => AddRef(propertyOwner, 1);

        static int DecrementReferenceCount(IPropertyOwner propertyOwner) => AddRef(propertyOwner, -1);

        /// <summary>
        /// A reference type holding a plain field, so the stored counter can be passed by ref to
        /// Interlocked.Add.
        /// </summary>
        private sealed class CounterHolder
        {
            public int Value;
        }
    }







}

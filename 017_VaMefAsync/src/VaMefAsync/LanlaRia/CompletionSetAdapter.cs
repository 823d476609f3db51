/*
 * Adapts one editor completion session and its selected completion set to the legacy
 * IVsCompletionSet interface, so that a native list can ask by index for counts, text, glyphs and
 * descriptions, and can get the extent and best match before committing or dismissing. The
 * constructor and Init both store the session and set. The index-based methods check that the set
 * is present and the index is in range, and return a failure HRESULT otherwise. Icons are
 * converted once into a static ImageList shared by all adapters, and GetImageList hands out that
 * list's handle.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Converters;
using Microsoft.VisualStudio.Text;

namespace DradaVia.VisualAssist.LanlaRia
{
    /// <summary>
    /// This provides the proxy for one of VA's completion sessions
    /// </summary>
    sealed class CompletionSetAdapter : IVaProxyCompletionSet, IVsCompletionSet
    {
        public CompletionSetAdapter(ICompletionSession session, CompletionSet set)
        {
            this.session = session;
            this.set = set;
        }
        /// <summary>
        /// Shared by every adapter instance. Glyph indices from GetDisplayText point into this one
        /// list, and GetImageList returns its handle.
        /// </summary>
        private static readonly System.Windows.Forms.ImageList images = new System.Windows.Forms.ImageList();
        /// <summary>
        /// Remembers the ImageList index given to each icon source, so each distinct icon is
        /// converted and added once.
        /// </summary>
        private static readonly Dictionary<ImageSource, int> imagemap = new Dictionary<ImageSource, int>();

        #region IVaProxyCompletionSet Members

        /// <summary>
        /// Replaces whatever session and set the constructor stored, and always reports success.
        /// </summary>
        public bool Init(IServiceProvider serviceProvider, ICompletionSession completionSession, CompletionSet baseSet, List<IUIElementProvider<Completion, ICompletionSession>> tooltipProviders)
        {
            session = completionSession;
            set = baseSet;
            return true;
        }

        // Completion flag constants.
        const uint SHOWDESCRIPTION = 0x00000008;
        public uint GetFlags()
        {
            return SHOWDESCRIPTION;
        }

        public int GetCount()
        {
            if (set != null)
                return set.Completions.Count;

            return 0;
        }

        /// <summary>
        /// Copies the WPF pixels into unmanaged memory and builds a 32-bit ARGB GDI+ bitmap over
        /// that buffer. The stride rounds bits per pixel up to whole bytes. For example, a 16x16
        /// source at 32 bits per pixel gives a stride of 16*4=64 and a buffer of 64*16=1024 bytes.
        /// A null source, which includes any icon that is not a BitmapSource, yields null.
        /// </summary>
        static Bitmap ToBitmap(BitmapSource source)
        {
            if (source == null)
                return null;

            int width = source.PixelWidth;
            int height = source.PixelHeight;
            int stride = width * ((source.Format.BitsPerPixel + 7) / 8);
            int bytes = height * stride;
            var ptr = Marshal.AllocHGlobal(bytes);
            source.CopyPixels(new Int32Rect(0, 0, width, height), ptr, bytes, stride);
            return new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr);
        }

        /// <summary>
        /// Writes the item's display text and a glyph index into piGlyph[0], so the caller must
        /// pass an array of at least one element. A missing set or an out-of-range index gives
        /// empty text, glyph 0 and E_FAIL.
        /// </summary>
        public int GetDisplayText(int iIndex, out string ppszText, int[] piGlyph)
        {
            if ((set != null) && (iIndex >= 0 && iIndex < set.Completions.Count))
            {
                Completion compl = set.Completions[iIndex];
                ppszText = compl.DisplayText;
                int imageIndex = 0;
                var iconSource = compl.IconSource;
                // On a miss, TryGetValue resets imageIndex to 0. An icon that cannot be converted
                // therefore shows glyph 0 and is retried on the next call.
                if (iconSource != null && !imagemap.TryGetValue(iconSource, out imageIndex))
                {
                    var img = ToBitmap(iconSource as BitmapSource);
                    if (img != null)
                    {
                        // The count before the add is the new image's index, so on an empty list
                        // the first icon gets 0 and the next gets 1.
                        imageIndex = images.Images.Count;
                        images.Images.Add(img);
                        imagemap[iconSource] = imageIndex;
                    }
                }
                piGlyph[0] = imageIndex;
                return VSConstants.S_OK;
            }
            else
            {
                ppszText = String.Empty;
                piGlyph[0] = 0;
                return VSConstants.E_FAIL;
            }
        }

        public int GetImageList(out IntPtr phImages)
        {
            phImages = images.Handle;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Passes the completion's description through unchanged. An invalid index returns
        /// E_INVALIDARG here, where GetDisplayText returns E_FAIL.
        /// </summary>
        public int GetDescriptionText(int iIndex, out string pbstrDescription)
        {
            if ((set != null) && (iIndex >= 0 && iIndex < set.Completions.Count))
            {
                Completion compl = set.Completions[iIndex];
                pbstrDescription = compl.Description;
                return VSConstants.S_OK;
            }
            else
            {
                pbstrDescription = string.Empty;
                return VSConstants.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Maps the applicable span in the buffer's current snapshot to a line and columns. Both
        /// columns are measured from the start of the span's first line. For example, a span from
        /// 105 to 108 on a line that starts at 100 gives columns 5 and 8.
        /// </summary>
        public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol)
        {
            if (set != null)
            {
                ITextSnapshot snap = set.ApplicableTo.TextBuffer.CurrentSnapshot;
                SnapshotPoint start = set.ApplicableTo.GetStartPoint(snap);
                SnapshotPoint end = set.ApplicableTo.GetEndPoint(snap);

                var startLine = snap.GetLineFromPosition(start.Position);
                piLine = startLine.LineNumber;
                piStartCol = start - startLine.Extent.Start;
                piEndCol = end - startLine.Extent.Start;
                return VSConstants.S_OK;
            }
            else
            {
                piLine = 0;
                piStartCol = 0;
                piEndCol = 0;
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Lets the completion set choose its own best match, then maps the selected completion
        /// back to a list index. IndexOf gives -1 if that completion is not in the list. The flags
        /// combine 0x1 and 0x2, so a selected, unique item reports 3.
        /// </summary>
        public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags)
        {
            if (set != null)
            {
                set.SelectBestMatch();
                piIndex = set.Completions.IndexOf(set.SelectionStatus.Completion);
                pdwFlags = 0;
                if (set.SelectionStatus.IsSelected)
                    pdwFlags |= 0x1; // UE_SELECTED:  Intellisense must set the selected flag if pszSoFar is not "".
                if (set.SelectionStatus.IsUnique)
                    pdwFlags |= 0x2; // UE_UNIQUE:  Intellisense must also set the unique flag if pszSoFar identifies a unique selection in the list.
                return VSConstants.S_OK;
            }
            else
            {
                piIndex = 0;
                pdwFlags = 0;
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Makes the chosen item the set's selection, marked unique, before calling Commit, because
        /// the session commits its current selection. The complete word is returned empty on both
        /// paths.
        /// </summary>
        public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord)
        {
            if (set != null && iIndex >= 0 && iIndex < set.Completions.Count)
            {
                Completion compl = set.Completions[iIndex];
                pbstrCompleteWord = String.Empty;
                var ss = set.SelectionStatus;
                set.SelectionStatus = new CompletionSelectionStatus(compl, fSelected != 0, true);
                session.Commit();
                return VSConstants.S_OK;
            }
            pbstrCompleteWord = String.Empty;
            return VSConstants.E_INVALIDARG;
        }

        /// <summary>
        /// The session is dismissed at most once, because its reference is cleared afterwards.
        /// Clearing set makes later calls report failure.
        /// </summary>
        public void Dismiss()
        {
            if (session != null)
            {
                session.Dismiss();
                session = null;
            }
            set = null;
        }

        #endregion

        private ICompletionSession session;
        private CompletionSet set;

        public void Reset()
        {
        }
    }
}

/*
 * Adapts a managed editor CompletionSet to the COM-style IVsCompletionSet interface, so native
 * callers can read item text, glyphs, descriptions, the initial extent and the best match, and can
 * commit an item. Init must run first, on the UI thread. It stores the session, text view, base
 * set and image service, hooks the session's Recalculated and Dismissed events, and, when inline
 * completion is supported, subscribes to the managed service's info exchange and builds a filtered
 * list. Glyph bitmaps live in a static ImageList shared by every instance, indexed in step with a
 * static moniker list that GetDisplayText extends lazily. Dismiss and session dismissal clear the
 * sets and undo subscriptions.
 */
#nullable enable

namespace DradaVia.VisualAssist.LanlaRia
{
   using System;
   using System.Collections.Generic;
   using System.Drawing;
   using System.Globalization;
   using System.Linq;
   using System.Reflection;
   using System.Runtime.InteropServices;
   using System.Text;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Documents;
   using System.Windows.Media;
   using Microsoft.VisualStudio;
   using Microsoft.VisualStudio.ComponentModelHost;
   using Microsoft.VisualStudio.Imaging;
   using Microsoft.VisualStudio.Imaging.Interop;
   using Microsoft.VisualStudio.Language.Intellisense;
   using Microsoft.VisualStudio.Shell;
   using Microsoft.VisualStudio.Shell.Interop;
   using Microsoft.VisualStudio.Text;
   using Microsoft.VisualStudio.Text.Editor;
   using Microsoft.VisualStudio.TextManager.Interop;
   using DradaVia.VisualAssist.Interop;
   using DradaVia.VisualAssist.MEF;
   using IServiceProvider = System.IServiceProvider;
   using Size = System.Drawing.Size;
   using ImageList = System.Windows.Forms.ImageList;
   using ColorDepth = System.Windows.Forms.ColorDepth;


   // from https://github.com/microsoft/vs-editor-api/blob/main/src/Language/Intellisense/Implementation/ReplaceableIntellisenseChanges/VsCompletion/VsCompletionSet.cs
   // and https://github.com/microsoft/vs-editor-api/blob/main/src/Language/Intellisense/Implementation/ReplaceableIntellisenseChanges/VsCompletion/VsProxyCompletionSet.cs
   // The VsCompletionSet just Implement a simple wrap of manage CompletionSet, when Visual Studio 
   // want to display the Completion, it will use an implemenetor of IVsCompletionSet( its al VsProxyCompletionSet) to access
   // the completion data and so forth. 
   public sealed class VaProxyCompletionSet14 : IVaProxyCompletionSet, IVsCompletionSet
   {
      /// <summary>
      /// GetFlags returns this value in every state; GetInitialExtent supplies the extent it refers
      /// to.
      /// </summary>
      private const uint CompletionSetFlagInitialExtentKnown = 8;
      /// <summary>
      /// Bits that GetBestMatch ORs into pdwFlags; a selected and unique match yields 1 | 2 = 3.
      /// </summary>
      private const uint BestMatchSelected = 1;
      private const uint BestMatchUnique = 2;

      // The VSCompletionSet holds an ImageList through which each Completion received is assigned a glyph.
      private static readonly ImageList      ImageList32 = new ImageList();
      /// <summary>
      /// Kept parallel to ImageList32: GetDisplayText appends to both at once, so a moniker's
      /// position here is its glyph index there. Init re-fetches bitmaps from this list when the
      /// icon size changes; being static, it is shared across instances.
      /// </summary>
      private static readonly List<ImageMoniker>   Images = new List<ImageMoniker>();
      /// <summary>
      /// Null until the info exchange pushes a selection; set to empty when the requested index is
      /// out of range, else to the selected item's display text.
      /// </summary>
      private string? _selectedDisplayText;
      /// <summary>
      /// True only while Dismiss runs, so the Dismissed event it triggers does not report the list
      /// as hidden to the managed service.
      /// </summary>
      private bool _isDisposing;
      private CompletionSet? _genericCompletionSet;
      /// <summary>
      /// Filtered view of the base set; rebuilt on every session recalculation and cleaned up
      /// before each replacement.
      /// </summary>
      private CompletionList<Completion>? _managedCompletionSet;
      private IVsImageService2? _svcImage;
      private List<IUIElementProvider<Completion, ICompletionSession>>? _tooltipProviders;
      /// <summary>
      /// Tooltip elements per completion, filled by the first GetDescriptionText call for an item
      /// and read by later calls.
      /// </summary>
      private Dictionary<Completion, UIElement> _descriptions = new Dictionary<Completion, UIElement>();

      private ICompletionSession? CompletionSession { get; set; }

      private ITextView? TextView { get; set; }

      private string? SelectedDisplayText
      {
         get => _selectedDisplayText;
         set => _selectedDisplayText = value;
      }

      /// <summary>
      /// Illegal on non-UI thread.
      /// </summary>
      /// <param name="visual"></param>
      /// <returns></returns>
      private int GetDpiInt(Visual? visual)
      {
         // Any exception makes the method fall back to the baseline DPI below.
         try
         {
            var dpi = VisualTreeHelper.GetDpi(visual);
            return (int)dpi.PixelsPerInchY;
         }
         catch
         {
         }

         // 96 DPI is the baseline at which a 16-unit logical icon is 16 device pixels.
         return 96;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="VaProxyCompletionSet14"/> class.
      /// </summary>
      public  VaProxyCompletionSet14()
      {
      }


      /// <summary>
      /// Illegal on non-UI thread.
      /// </summary>
      /// <param name="serviceProvider"></param>
      /// <param name="completionSession"></param>
      /// <param name="baseSet"></param>
      /// <param name="tooltipProviders"></param>
      /// <returns></returns>
      public bool Init(IServiceProvider serviceProvider, ICompletionSession completionSession, CompletionSet baseSet, List<IUIElementProvider<Completion, ICompletionSession>> tooltipProviders)
      {
         // Returns false without touching any state when a required argument is null, so the
         // thread check below is skipped in that case.
         if (serviceProvider is null || completionSession is null || baseSet is null)
         {
            return false;
         }

         // The image service and the WPF DPI lookup below need the UI thread; this throws if
         // called from another thread.
         ThreadHelper.ThrowIfNotOnUIThread(nameof(Init));

         // Without IVsImageService2 the set is unusable: false is returned and no events are
         // hooked.
         if (serviceProvider.GetService(typeof(SVsImageService)) is not IVsImageService2 svcService)
         {
            return false;
         }

         this.CompletionSession = completionSession;
         this.TextView = this.CompletionSession.TextView;
         _genericCompletionSet = baseSet;
         _svcImage = svcService;

         ImageList32.ColorDepth = ColorDepth.Depth32Bit;

         // Both handlers are removed in OnSessionDismissed when the dismissing session is this
         // one.
         this.CompletionSession.Recalculated += this.OnSessionRecalculated;
         this.CompletionSession.Dismissed += this.OnSessionDismissed;

         // Only in this branch are the info exchange handler and the filtered list set up; Dismiss
         // removes the handler.
         if (VaUtils.IsInlineCompletionSupported(true))
         {
            if (VaManagedService.TryGet(out var vaManagedService))
            {
               vaManagedService.CompletionInfoExchange += this.OnCompletionInfoExchange;
               vaManagedService.VsCompletionChanged(
                  new VsDisplayedChangedArgs(VsChange.DisplayedChanged, this.TextView)
                  {
                     IsDisplayed = true
                  });
            }

            _managedCompletionSet = VaCompletionUtils.DoFilterCompletion(baseSet, this.CompletionSession);
            // Published in the session's property bag under the IVaCompletionList type key, so
            // code holding the session can reach the filtered list.
            this.CompletionSession.Properties[typeof(IVaCompletionList)] = _managedCompletionSet;
         }

         if (_svcImage is not null)
         {
            if (this.CompletionSession.TextView is IWpfTextView { } textView)
            {
               // Icon edge scales with DPI: at 144 DPI, 144 / 96 * 16 = 24, giving 24x24 images;
               // at 96 DPI it stays 16x16.
               var dpi = this.GetDpiInt(textView.VisualElement);
               var newImageSize = new Size(
                  (int)Math.Round(dpi / 96.0 * 16),
                  (int)Math.Round(dpi / 96.0 * 16));

               // ImageList32 is static, so bitmaps are rebuilt only when the required size differs
               // from the one already in use.
               if (ImageList32.ImageSize != newImageSize)
               {
                  ImageList32.Images.Clear();
                  ImageList32.ImageSize = newImageSize;
                  ImageList32.ColorDepth = ColorDepth.Depth32Bit;

                  if (_svcImage is not null)
                  {
                     var ia = new ImageAttributes
                     {
                        Dpi = dpi,
                        Format = (uint)_UIDataFormat.DF_WinForms,
                        ImageType = (uint)_UIImageType.IT_Bitmap,
                        LogicalHeight = 16,
                        LogicalWidth = 16,
                        StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
                        Flags = (uint)(_ImageAttributesFlags.IAF_Size | _ImageAttributesFlags.IAF_Type | _ImageAttributesFlags.IAF_Format | _ImageAttributesFlags.IAF_Dpi)
                     };

                     // Re-fetches every cached moniker at the new size; null results and
                     // non-Bitmap data are skipped.
                     foreach (var moniker in Images)
                     {
                        var uiObj = _svcImage!.GetImage(moniker, ia);
                        if (uiObj != null)
                        {
                           uiObj.get_Data(out var bitmapSource);

                           if (bitmapSource is System.Drawing.Bitmap image)
                           {
                              ImageList32.Images.Add(image);
                           }
                        }
                     }
                  }
               }
            }
         }

         // GetDescriptionText queries these providers to build tooltip text.
         _tooltipProviders = tooltipProviders;

         return true;
      }

      private void OnSessionRecalculated(object sender, EventArgs eventArgs)
      {
         // The old filtered list is cleaned up before it is replaced.
         this._managedCompletionSet?.DoCleanup();

         if (this._genericCompletionSet is not null && sender is ICompletionSession completionSession)
         {
            // Rebuilt from the stored base set using the session that raised the event.
            this._managedCompletionSet = VaCompletionUtils.DoFilterCompletion(this._genericCompletionSet, completionSession);
         }

         if (VaManagedService.TryGet(out var vaService))
         {
            // Hands this object to the service as a COM IUnknown pointer; the Release in finally
            // balances the reference GetIUnknownForObject added, even if the call throws.
            var sink = Marshal.GetIUnknownForObject(this);
            try
            {
               vaService.ShowVACompletionSet(sink);
            }
            finally
            {
               Marshal.Release(sink);
            }
         }
      }

      private void OnSessionDismissed(object sender, EventArgs event_args)
      {
         // Events from other sessions are ignored.
         if (sender == this.CompletionSession)
         {
            // With the base set cleared, GetCount returns 0 and the other Get methods report
            // failure.
            this._genericCompletionSet = null;

            this.CompletionSession!.Dismissed -= this.OnSessionDismissed;
            this.CompletionSession!.Recalculated -= this.OnSessionRecalculated;
            this.CompletionSession = null;

            // Skipped when the dismissal came from this object's own Dismiss; TextView is kept, so
            // it is still available here.
            if (!_isDisposing && VaManagedService.TryGet(out var vaManagedService))
            {
               vaManagedService.VsCompletionChanged(new VsDisplayedChangedArgs(VsChange.DisplayedChanged, this.TextView!) { IsDisplayed = false });
            }
         }
      }

      public uint GetFlags() => CompletionSetFlagInitialExtentKnown;
      /// <summary>
      /// Counts the unfiltered base set; 0 once the set is cleared.
      /// </summary>
      public int GetCount() => this._genericCompletionSet?.Completions.Count ?? 0;

      private static string GetKnownImageName(ImageMoniker moniker)
      {
         // Scans the public properties of KnownMonikers by reflection and returns the name of the
         // first whose Guid and Id both match, else the moniker's own string form.
         var knownMonikers = typeof(KnownMonikers).GetProperties();
         foreach (var prop in knownMonikers)
         {
            if (prop.CanRead)
            {
               var staticValue = prop.GetValue(null);
               if (staticValue is ImageMoniker monikerCast)
               {
                  if (monikerCast.Guid.Equals(moniker.Guid) && monikerCast.Id == moniker.Id)
                  {
                     return prop.Name;
                  }
               }
            }
         }

         return moniker.ToString();
      }

      /// <summary>
      /// Illegal on non-UI thread.
      /// </summary>
      public int GetDisplayText(int iIndex, out string? ppszText, int[] piGlyph)
      {
         // Throws off the UI thread, because fetching images needs the image service and the DPI
         // of the WPF view.
         ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDisplayText));

         // Requires the base set, an index within its Completions and the image service; otherwise
         // the caller gets empty text, glyph 0 and E_FAIL.
         if (_genericCompletionSet is not null && iIndex >= 0 && iIndex < _genericCompletionSet.Completions.Count
            && _svcImage is not null)
         {
            // Gets us the completion item at the given index from the Completion set
            var completion = _genericCompletionSet.Completions[iIndex];
            ppszText = completion.DisplayText;

            // Gets us the index to the glyphs/icons which are in the completion item's IconMoniker property
            var       iImage = 0;
            // Any exception while resolving the glyph is swallowed, and the item keeps whatever
            // index iImage held at that moment.
            try
            {
               // Only Completion3 items carry an IconMoniker; any other item gets glyph 0.
               if (completion is Completion3 c3)
               {
                  // A cached moniker's position in Images is its index in ImageList32.
                  iImage = Images.IndexOf(c3.IconMoniker);
                  if (iImage < 0)
                  {
                     // Glyph 0 stands unless the fetch below yields a Bitmap.
                     iImage = 0;

                     var dpi = this.GetDpiInt((this.CompletionSession?.TextView as IWpfTextView)?.VisualElement);
                     var ia = new ImageAttributes
                     {
                        Dpi = dpi,
                        Format = (uint)_UIDataFormat.DF_WinForms,
                        ImageType = (uint)_UIImageType.IT_Bitmap,
                        LogicalHeight = 16,
                        LogicalWidth = 16,
                        StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
                        Flags = (uint)(_ImageAttributesFlags.IAF_Size | _ImageAttributesFlags.IAF_Type | _ImageAttributesFlags.IAF_Format | _ImageAttributesFlags.IAF_Dpi)
                     };

                     var uiObj = _svcImage!.GetImage(c3.IconMoniker, ia);
                     if (uiObj != null)
                     {
                        uiObj.get_Data(out var bitmapSource);

                        if (bitmapSource is Bitmap image)
                        {
                           // The new index is the count before adding: with 5 images cached, the
                           // new bitmap becomes index 5 and its moniker becomes Images[5].
                           iImage = ImageList32.Images.Count;
                           ImageList32.Images.Add(image);
                           Images.Add(c3.IconMoniker);
                        }
                     }
                  }
               }
            }
            catch (Exception)
            {
            }

            // The caller must pass an array with at least one element; only the first is written.
            piGlyph[0] = iImage;

            return VSConstants.S_OK;
         }
         else
         {
            ppszText = "";
            piGlyph[0] = 0;
            return VSConstants.E_FAIL;
         }
      }



      /// <summary>
      /// When the automation framework calls CompletionSet.GetImageList, return our static ImageList object so the completion items can
      /// set the appropriate ImageIndex values in GetDisplayText.
      /// </summary>
      /// <param name="phImages"></param>
      /// <returns></returns>
      public int GetImageList(out IntPtr phImages)
      {
         // Returns the handle of the static list, so every instance exposes the same images that
         // GetDisplayText indexes.
         phImages = ImageList32.Handle;
         return VSConstants.S_OK;
      }

      public int GetDescriptionText(int iIndex, out string? pbstrDescription)
      {
         // Gets us the completion item at the given index from the Completion set
         try
         {
            // An out-of-range index or any exception yields an empty description with
            // E_INVALIDARG.
            if (this._genericCompletionSet is not null && iIndex >= 0 && iIndex < this._genericCompletionSet.Completions.Count)
            {
               var completion = this._genericCompletionSet!.Completions[iIndex];

               // After dismissal the plain Description is withheld, though a previously cached
               // tooltip can still supply text below.
               if (this.CompletionSession is null || this.CompletionSession.IsDismissed)
               {
                  pbstrDescription = "";
               }
               else
               {
                  pbstrDescription = completion.Description;
               }

               // Fills our _descriptions map with the tooltip elements of the completion items.
               if (this._tooltipProviders is not null && this.CompletionSession is not null && completion is not null)
               {
                  // The first call for a completion only fills the cache and returns the plain
                  // Description; tooltip text is used only on later calls. When several providers
                  // return elements, the last non-null one wins.
                  if (!this._descriptions.ContainsKey(completion))
                  {
                     foreach (var provider in this._tooltipProviders!)
                     {
                        var uiElem = (provider).GetUIElement(completion, this.CompletionSession, UIElementType.Tooltip);
                        if (uiElem is not null)
                        {
                           this._descriptions[completion] = uiElem;
                        }
                     }

                     return VSConstants.S_OK;
                  }
               }

               // Text is flattened only when the cached element is a ContentControl holding a
               // TextBlock, and only Run inlines contribute; in every other case the plain
               // Description stays.
               if (this._descriptions.TryGetValue(completion!, out var description))
               {
                  if (description is ContentControl control)
                  {
                     if (control.Content is TextBlock { } textBlock)
                     {
                        var text = new StringBuilder();
                        foreach (var inline in textBlock.Inlines)
                        {
                           if (inline is Run { } run)
                           {
                              text.Append(run.Text);
                           }
                        }

                        // Drops Unicode format characters (category Cf), such as zero-width
                        // joiners, which would otherwise reach plain-text consumers.
                        var charArray = Array.FindAll(text.ToString().ToCharArray(), c => char.GetUnicodeCategory(c) != UnicodeCategory.Format);
                        pbstrDescription = new string(charArray);
                     }
                  }
               }

               return VSConstants.S_OK;
            }
         }
         catch
         {
         }

         pbstrDescription = "";
         return VSConstants.E_INVALIDARG;
      }

      public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol)
      {
         if (this._genericCompletionSet is not null)
         {
            // Maps the applicable span onto the current snapshot and expresses it as a line number
            // plus columns from that line's start: a line starting at 100 with a span of 104 to
            // 107 gives columns 4 and 7. Both columns are measured from the start point's line.
            var snapshot = this._genericCompletionSet.ApplicableTo.TextBuffer.CurrentSnapshot;
            var startPoint = this._genericCompletionSet.ApplicableTo.GetStartPoint(snapshot);
            var endPoint = this._genericCompletionSet.ApplicableTo.GetEndPoint(snapshot);

            var line = snapshot.GetLineFromPosition(startPoint.Position);
            piLine = line.LineNumber;
            piStartCol = startPoint - line.Extent.Start;
            piEndCol = endPoint - line.Extent.Start;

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
      /// SIDE EFFECT: This function calls CompletionSet.SelectBestMatch on the managed CompletionSet.
      /// This function calls SelectBestMatch because it needs to be able return an index of the best match
      /// in the completion list.But this is the first time the managed side gets a notification that 
      /// the text has changed. So it calls this to make sure the CompletionSet.SelectionStatus property 
      /// is up to date.
      /// </summary>
      /// <param name="pszSoFar"></param>
      /// <param name="iLength"></param>
      /// <param name="piIndex"></param>
      /// <param name="pdwFlags"></param>
      /// <returns></returns>
      public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags)
      {
         if (this._genericCompletionSet is not null)
         {
            this._genericCompletionSet.SelectBestMatch();
            // The result can be -1 when the selected completion is not in the list.
            piIndex = this._genericCompletionSet.Completions.IndexOf(this._genericCompletionSet.SelectionStatus.Completion);
            pdwFlags = 0;

            if (this._genericCompletionSet.SelectionStatus.IsSelected)
            {
               pdwFlags |= BestMatchSelected;
            }

            if (this._genericCompletionSet.SelectionStatus.IsUnique)
            {
               pdwFlags |= BestMatchUnique;
            }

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
      /// Replaces the applicable span with the insertion text unless the two already match
      /// ordinally. Returns true when they matched or the edit was applied; any exception, such as
      /// a failed edit, yields false.
      /// </summary>
      private static bool VerifyAndCommit(ITextBuffer buffer, ITrackingSpan applicableTo, string insertionText)
      {
         try
         {
            var applicableToSpan = applicableTo.GetSpan(buffer.CurrentSnapshot);
            if (insertionText.Equals(applicableToSpan.GetText(), StringComparison.Ordinal))
            {
               return true;
            }

            // The edit is disposed when the method exits, after Apply has run.
            using var edit = buffer.CreateEdit();
            edit.Replace(applicableToSpan, insertionText);
            edit.Apply();

            return true;
         }
         catch
         {
         }

         return false;
      }

      public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord)
      {
         // An index outside Completions yields E_INVALIDARG; pbstrCompleteWord is always returned
         // empty.
         if (this._genericCompletionSet is not null
            && iIndex >= 0
            && iIndex < this._genericCompletionSet.Completions.Count)
         {
            var completion = this._genericCompletionSet.Completions[iIndex];
            pbstrCompleteWord = "";
            // A dismissed or cleared session cannot commit, so the text is written straight into
            // the buffer; E_UNEXPECTED reports that this failed.
            if (this.CompletionSession is null || this.CompletionSession.IsDismissed)
            {
               if (this.TextView is not null
                   && VerifyAndCommit(this.TextView.TextBuffer, this._genericCompletionSet.ApplicableTo, completion.InsertionText))
               {
                  return VSConstants.S_OK;
               }
               else
               {
                  return VSConstants.E_UNEXPECTED;
               }
            }
            var selectionStatus = this._genericCompletionSet.SelectionStatus;
            // Makes the chosen item the session's selection, with its selected state taken from
            // fSelected and marked unique, so Commit inserts that item.
            this._genericCompletionSet.SelectionStatus = new CompletionSelectionStatus(
               completion, fSelected != 0, true);
            this.CompletionSession.Commit();
            return VSConstants.S_OK;
         }
         else
         {
            pbstrCompleteWord = "";
            return VSConstants.E_INVALIDARG;
         }
      }

      public void Dismiss()
      {
         try
         {
            // Set first so that the Dismissed event raised below skips the service notification;
            // finally resets it even if a step throws.
            this._isDisposing = true;

            if (this.CompletionSession?.IsDismissed == false)
            {
               this.CompletionSession.Dismiss();
            }

            this._genericCompletionSet = null;
            // The base set is dropped before the filtered list is cleaned up and released.
            this._managedCompletionSet?.DoCleanup();
            this._managedCompletionSet = null;

            if (VaManagedService.TryGet(out var vaManagedService))
            {
               // Undoes the subscription made in Init.
               vaManagedService.CompletionInfoExchange -= this.OnCompletionInfoExchange;
            }
         }
         finally
         {
            this._isDisposing = false;
         }
      }

      private void OnCompletionInfoExchange(object? sender, CompletionInfoExchangeEventArgs e)
      {
         try
         {
            // Support is checked again on every event, not only once in Init.
            if (!VaUtils.IsInlineCompletionSupported(true))
            {
               return;
            }

            // Events for other text views are ignored.
            if (!e.IsForTextView(this.CompletionSession?.TextView))
            {
               return;
            }

            // A find-index request is answered from the filtered list with the found index, or is
            // marked Failed when there is no filtered list.
            if (e.IsFindIndex && !e.Handled)
            {
               if (this._managedCompletionSet != null)
               {
                  e.SetResult<int>(this._managedCompletionSet.FindItem(e.Text));
               }
               else
               {
                  e.Failed = true;
               }

               return;
            }

            // Reset on every non-find event and left null when the list is closed.
            this.SelectedDisplayText = null;
            if (e.IsClosed)
            {
               return;
            }

            if (this._genericCompletionSet is not null && this._managedCompletionSet is not null)
            {
               if (e.IsSelection)
               {
                  // The validated index is bounds-checked against the base set and then used
                  // there, so it must address the base set's Completions.
                  var index = this._managedCompletionSet.ValidateItemIndex(e, false);
                  if (index >= 0 && index < this._genericCompletionSet.Completions.Count)
                  {
                     var completion = (Completion)this._genericCompletionSet.Completions[index];
                     VaCompletionUtils.LogDebug($"#VCS14 OnCompletionInfoExchange {index} VA: {e.Text} IDE: {completion.DisplayText}");
                     // The event decides hard or soft selection; uniqueness is always false here.
                     this._genericCompletionSet.SelectionStatus = new CompletionSelectionStatus( completion,  e.IsHardSelected,  false);
                     this.SelectedDisplayText = completion.DisplayText;
                  }
                  else
                  {
                     // Empty, as opposed to null, records that a selection was requested but fell
                     // outside the list.
                     this.SelectedDisplayText = string.Empty;
                  }
               }
            }
         }
         catch (Exception ex)
         {
            // Any failure is reported back through the event's Failed flag and logged, rather than
            // thrown to the service.
            e.Failed = true;
            VaCompletionUtils.LogDebug("#VCS ERROR, Func: " + VaUtils.GetCallerName("OnCompletionInfoExchange") + " Exception: " + ex.Message);
            VaUtils.LogException(ex);
         }
      }
   }

}

/*
 * Adapts an async completion session's computed items to the older IVsCompletionSet interface, so
 * a caller that works by index can show, describe and commit them. The constructor captures the
 * session, the item snapshot, the commit managers and the image service, and rebuilds a shared
 * static glyph list when the view's DPI changes the icon size. GetDisplayText maps each item's
 * icon moniker to an index in that shared list, adding bitmaps on demand, and GetImageList hands
 * out the list's handle. GetDescriptionText fetches tooltips with a short timeout and caches them
 * on the item; OnCommit tries the commit managers in order and otherwise inserts the item text
 * itself. Dismiss ends the session and flags the set so later calls return failure values.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows;
using VaWPFTheming;
using Microsoft.VisualStudio.TextManager.Interop;
using DradaVia.VisualAssist.Interop;

using Bitmap = System.Drawing.Bitmap;
using System.Threading;

namespace DradaVia.VisualAssist.LanlaRia
{
	class VaAsyncCompletionSet : IVsCompletionSet
	{
		/// <summary>
		/// Optional; when null, no bitmaps are fetched and GetDisplayText reports glyph 0 for icons
		/// not already cached.
		/// </summary>
		private readonly IVsImageService2 _imageService;
		private readonly JoinableTaskContext _joinableTaskContext;
		/// <summary>
		/// Lazy, so a manager is created only when GetApplicableCommitManagers reads Value; a
		/// manager whose Value throws is left out.
		/// </summary>
		private readonly IEnumerable<Lazy<IAsyncCompletionCommitManager>> _commitManagers;

		/// <summary>
		/// Shared by every set. GetDisplayText appends to this list and to s_monikers together, and
		/// uses a moniker's position in s_monikers as the glyph index into this list.
		/// </summary>
		private static readonly ImageList s_imageList = new ImageList();
		private readonly static List<ImageMoniker> s_monikers = new List<ImageMoniker>();
		/// <summary>
		/// Set by Dismiss; once true, the display, description, extent, best-match and commit
		/// methods return their failure values.
		/// </summary>
		private bool _disposed = false;
		/// <summary>
		/// Key under which GetDescriptionText caches a computed description on the item, so the
		/// source is asked again only when no string was stored.
		/// </summary>
		private const string DescriptionKey = "_va_description";
		private IAsyncCompletionSession _session;
		/// <summary>
		/// Snapshot of the items and of the selection that the set reports; its count bounds every
		/// iIndex check.
		/// </summary>
		private readonly CompletionItemList _listContext;
		private readonly VaAsyncCompletionService _service;

		internal VaAsyncCompletionSet(VaAsyncCompletionService service, IAsyncCompletionSession session, CompletionItemList listContext, JoinableTaskContext joinableTaskContext, IEnumerable<Lazy<IAsyncCompletionCommitManager>> commitManagers, IVsImageService2 imageService)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();

			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			_service = service;

			_imageService = imageService;
			SetSession(session);

			_listContext = listContext;
			_joinableTaskContext = joinableTaskContext;
			_commitManagers = commitManagers;

			// Glyph bitmaps are prepared only for WPF text views and only when an image service is
			// available.
			if (_imageService != null && session.TextView is IWpfTextView wpfTextView)
			{

				int dpi = GetTextViewDpi(wpfTextView.VisualElement);
				// Scales the 16-pixel logical icon by DPI: at 144 DPI, 144 / 96 * 16 = 24, so
				// icons are 24x24; at 96 DPI they stay 16x16.
				System.Drawing.Size desiredSize = new System.Drawing.Size((int)Math.Round(dpi / 96.0 * 16.0), (int)Math.Round(dpi / 96.0 * 16.0));

				// The shared list is rebuilt only when the size changes; otherwise bitmaps fetched
				// by earlier sets are reused.
				if (s_imageList.ImageSize != desiredSize)
				{
					// Existing bitmaps were rendered for the old size, so they are dropped and
					// re-requested below for every moniker already known.
					s_imageList.Images.Clear();
					s_imageList.ImageSize = desiredSize;

					s_imageList.ColorDepth = ColorDepth.Depth32Bit;

					// Initialize the full image list with the images that the service has
					if (_imageService != null)
					{
						// Requests WinForms bitmaps at a 16x16 logical size scaled to the DPI;
						// GetDisplayText builds the same attributes for monikers it meets later.
						var attr = new ImageAttributes
						{
							Dpi = dpi,
							Format = (uint)_UIDataFormat.DF_WinForms,
							ImageType = (uint)_UIImageType.IT_Bitmap,
							LogicalHeight = 16,
							LogicalWidth = 16,
							StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
							Flags = unchecked((uint)(_ImageAttributesFlags.IAF_RequiredFlags | _ImageAttributesFlags.IAF_Dpi))
						};

						// Refills in s_monikers order, so a moniker's position matches its image
						// index when every fetch returns a bitmap.
						foreach (var moniker in s_monikers)
						{
							var uiObject = _imageService.GetImage(moniker, attr);
							if (uiObject != null)
							{
								uiObject.get_Data(out object data);
								var image = data as System.Drawing.Bitmap;
								if (image != null)
								{
									s_imageList.Images.Add(image);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the vertical DPI of the visual; if the lookup throws for any reason, 96, the
		/// 100% scale, is returned instead.
		/// </summary>
		int GetTextViewDpi(System.Windows.Media.Visual visual)
		{
			try
			{
				Vector dpiVector = DpiHelper.GetDpi(visual, true, true);
				return (int)dpiVector.Y;
			}
			catch
			{
			}

			return 96;
		}

		internal IAsyncCompletionSession GetSession()
		{
			return _session;
		}

		/// <summary>
		/// Dismiss also calls this with null, after which GetSession returns null.
		/// </summary>
		internal void SetSession(IAsyncCompletionSession session)
		{
			_session = session;
		}

		/// <summary>
		/// Returns flags describing the behavior of the set.
		/// </summary>
		public uint GetFlags()
		{
			// Tells the caller that the span being completed is known up front, so
			// GetInitialExtent supplies it.
			return (uint)UpdateCompletionFlags.CSF_INITIALEXTENTKNOWN;
		}

		/// <summary>
		/// Returns the number of items in the list.
		/// </summary>
		/// <returns>Number of items in the list.</returns>
		public int GetCount()
		{
			return _listContext.GetItemCount();
		}

		/// <summary>
		/// Falls back to FilterText when DisplayText is empty. The icon is first looked up in
		/// s_monikers; on a miss the image service is asked and the bitmap is appended, so the new
		/// glyph index is the old count (with 5 images cached, a new icon gets 5). Without a glyph,
		/// index 0 is reported, with S_OK only if some text was found; a disposed set or an
		/// out-of-range index yields empty text and E_FAIL.
		/// </summary>
		public int GetDisplayText(int iIndex, out string ppszText, int[] piGlyph)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			string displayText = "";
			try
			{
				if (!_disposed)
				{
					if (iIndex >= 0 && iIndex < _listContext.GetItemCount())
					{
						var item = _listContext.GetItem(iIndex);
						ppszText = item.DisplayText;
						if (string.IsNullOrEmpty(ppszText))
							ppszText = item.FilterText;
						displayText = ppszText ?? "";

						// Try to find the matching ImageId

						var id = item.Icon.ImageId.ToImageMoniker();
						var index = s_monikers.IndexOf(id);
						if (index >= 0)
						{
							// We found the ImageId in our list, forward the index
							piGlyph[0] = index;
							return VSConstants.S_OK;
						}

						if (_imageService != null)
						{
							// Uses the DPI of the session's current view for the bitmap fetched
							// here; if the session has no WPF view, GetTextViewDpi falls back to
							// 96.
							int dpi = GetTextViewDpi((GetSession()?.TextView as IWpfTextView)?.VisualElement);

							var attr = new ImageAttributes
							{
								Dpi = dpi,
								Format = (uint)_UIDataFormat.DF_WinForms,
								ImageType = (uint)_UIImageType.IT_Bitmap,
								LogicalHeight = 16,
								LogicalWidth = 16,
								StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
								Flags = unchecked((uint)(_ImageAttributesFlags.IAF_RequiredFlags | _ImageAttributesFlags.IAF_Dpi))
							};

							var uiObject = _imageService.GetImage(id, attr);
							if (uiObject != null)
							{
								uiObject.get_Data(out object data);
								var image = data as System.Drawing.Bitmap;
								if (image != null)
								{
									// The index is read before Add, so it equals the new image's
									// position, matching the moniker appended next.
									index = s_imageList.Images.Count;
									s_imageList.Images.Add(image);
									s_monikers.Add(id);

									// Forward the index
									piGlyph[0] = index;
									return VSConstants.S_OK;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}

			ppszText = displayText;
			// Glyph 0 is reported whenever no icon could be resolved.
			piGlyph[0] = 0;
			return displayText.Length > 0 ? VSConstants.S_OK : VSConstants.E_FAIL;
		}

		/// <summary>
		/// Handle of the shared list; the glyph indexes handed out by GetDisplayText refer into it.
		/// </summary>
		public int GetImageList(out IntPtr phImages)
		{
			phImages = s_imageList.Handle;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Truncates to maxTextLength characters including a three-character "..." suffix, with the
		/// limit raised to at least 5. Example: a 40-character text with the default limit becomes
		/// its first 27 characters plus "...". Null is returned unchanged.
		/// </summary>
		private static string LimitTextLength(string text, int maxTextLength = 30)
		{
			if (text == null)
				return text;

			// guard against a really small max text length
			if (maxTextLength < 5)
				maxTextLength = 5;

			if (text.Length > maxTextLength)
				return text.Substring(0, maxTextLength - 3) + "...";

			return text;
		}

		/// <summary>
		/// Joins the text of all runs with no separator, dropping Unicode format characters.
		/// </summary>
		private static string ClassifiedTextElementToString(ClassifiedTextElement tooltip)
		{
			var text = new StringBuilder();
			foreach (var textRun in tooltip.Runs)
			{
				AppendStringBuilderWithStringParameter(text, textRun.Text);
			}

			return text.ToString();
		}

		/// <summary>
		/// Each classified text child becomes its own line; any other child adds a line only when
		/// its ToString yields something other than its type name.
		/// </summary>
		private static string ContainerElementToString(ContainerElement tooltip)
		{
			var text = new StringBuilder();
			foreach (var innerTooltip in tooltip.Elements)
			{
				if (innerTooltip is ClassifiedTextElement classifiedTextTooltip)
				{
					text.AppendLine(ClassifiedTextElementToString(classifiedTextTooltip));
				}
				else
				{
					string objTypeString = innerTooltip.GetType().ToString();
					string objString = innerTooltip.ToString();
					// Object's default ToString returns the type name, so equality means the
					// element carries no readable text.
					if (string.CompareOrdinal(objTypeString, objString) != 0)
						text.AppendLine(objString);
				}
			}

			return text.ToString();
		}

		/// <summary>
		/// Make a 'best-effort' attempt to get a string-based representation of the specified object
		/// This is used to convert the tooltip portion of completion items
		/// </summary>
		/// <param name="tooltip"></param>
		/// <returns></returns>
		private static string TooltipToString(object tooltip)
		{
			try
			{
				if (tooltip != null)
				{
					if (tooltip is ContainerElement tooltipContainer)
					{
						return ContainerElementToString(tooltipContainer);
					}
					else if (tooltip is ClassifiedTextElement tooltipElement)
					{
						return ClassifiedTextElementToString(tooltipElement);
					}
					else if (tooltip is TextBlock textBlock)
					{
						var text = new StringBuilder();
						foreach (var inlineText in textBlock.Inlines)
						{
							if (inlineText is Run run)
							{
								AppendStringBuilderWithStringParameter(text, run.Text);
							}
						}

						return text.ToString();
					}
					else if (tooltip is ContentControl cc && cc.Content is TextBlock ccblock)
					{
						var text = new StringBuilder();
						foreach (var inlineText in ccblock.Inlines)
						{
							if (inlineText is Run run)
							{
								AppendStringBuilderWithStringParameter(text, run.Text);
							}
						}

						return text.ToString();
					}
					else if (tooltip is IConvertible ic)
						return Convert.ToString(ic);
					else
					{
						TypeConverter converter = TypeDescriptor.GetConverter(tooltip);

						if (converter != null && converter.CanConvertTo(typeof(string)))
							return converter.ConvertToString(tooltip);

						var objTypeString = tooltip.GetType().ToString();
						var objString = tooltip.ToString();
						if (string.CompareOrdinal(objTypeString, objString) != 0)
							return objString;
					}
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns the cached string first; otherwise blocks on the source's GetDescriptionAsync
		/// through JoinableTaskFactory.Run. A null tooltip gives "" and S_OK without caching, so
		/// the next call asks again; other results are converted and cached. A disposed set, an
		/// out-of-range index or an exception gives "" and E_INVALIDARG.
		/// </summary>
		public int GetDescriptionText(int iIndex, out string pbstrDescription)
		{
			pbstrDescription = null;
			try
			{
				if (!_disposed)
				{
					if (iIndex >= 0 && iIndex < _listContext.GetItemCount())
					{
						var completionItem = _listContext.GetItem(iIndex);
						if (completionItem.Properties.TryGetProperty<string>(DescriptionKey, out pbstrDescription))
						{
							return VSConstants.S_OK;
						}

						object tooltip = null;

						// mitigates cases where a source hangs while waiting
						// for a response from Visual Studio.
						// Will time out in 200ms
						_joinableTaskContext.Factory.Run(async () =>
						{
							// The 200 ms token takes effect only if the source observes it; a
							// cancellation exception then propagates out of Run and reaches the
							// catch below.
							using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
							tooltip = await completionItem.Source.GetDescriptionAsync(GetSession(), completionItem, cts.Token);
						});

						if (tooltip == null)
						{
							pbstrDescription = "";
							return VSConstants.S_OK;
						}
						else if (tooltip is string tooltipString)
						{
							pbstrDescription = tooltipString;
							// Reached only after TryGetProperty found no entry, so the key is not
							// yet present on the item.
							completionItem.Properties.AddProperty(DescriptionKey, pbstrDescription);
							return VSConstants.S_OK;
						}
						else
						{
							pbstrDescription = TooltipToString(tooltip);
							completionItem.Properties.AddProperty(DescriptionKey, pbstrDescription);
							return VSConstants.S_OK;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}

			pbstrDescription = "";
			return VSConstants.E_INVALIDARG;
		}

		/// <summary>
		/// Appends every character except those in the Unicode Format category, such as zero-width
		/// and bidirectional marks, which would be invisible in plain text.
		/// </summary>
		private static void AppendStringBuilderWithStringParameter(StringBuilder stringBuilder, String suffix)
		{
			string objString = suffix;
			for (int i = 0; i < objString.Length; i++)
			{
				char c = objString[i];
				if (System.Globalization.UnicodeCategory.Format != char.GetUnicodeCategory(c))
					stringBuilder.Append(c);
			}
		}

		/// <summary>
		/// Converts the session's applicable span, at the buffer's current snapshot, into the start
		/// line and columns measured from that line's start. Example: a span covering positions 104
		/// to 107 on a line starting at 100 gives columns 4 and 7. With no session or on error,
		/// zeros and E_FAIL are returned.
		/// </summary>
		public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol)
		{
			try
			{
				if (!_disposed && GetSession() != null)
				{
					ITrackingSpan applicableToSpan = GetSession().ApplicableToSpan;
					ITextSnapshot snapshot = applicableToSpan.TextBuffer.CurrentSnapshot;
					SnapshotPoint start = applicableToSpan.GetStartPoint(snapshot);
					SnapshotPoint end = applicableToSpan.GetEndPoint(snapshot);
					ITextSnapshotLine line = snapshot.GetLineFromPosition(start.Position);
					piLine = line.LineNumber;
					piStartCol = start - line.Extent.Start;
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
		/// Return the selected index, flagged as fully selected unless the selection is a soft selection.
		/// </summary>
		public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags)
		{
			pdwFlags = 0;
			try
			{
				if (!_disposed && _listContext != null && _listContext.GetItemCount() > 0 && _listContext.GetSelectedIndex() >= 0)
				{
					if (_listContext.GetSoftSelectionIndex() != _listContext.GetSelectedIndex())
					{
						pdwFlags |= (uint)UpdateCompletionFlags.GBM_SELECT;
						// Keeps the soft index at -1, which still differs from any selected index,
						// so later calls also report GBM_SELECT.
						_listContext.SetSoftSelectionIndex(-1);
					}

					piIndex = _listContext.GetSelectedIndex();
					return VSConstants.S_OK;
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
		/// Orders managers so those from the completion source's assembly come first and the rest
		/// follow, each group in enumeration order. When several share the assembly, the first
		/// whose namespace equals the source's is moved to the front. A null source puts every
		/// manager in the second group.
		/// </summary>
		private IAsyncCompletionCommitManager[] GetApplicableCommitManagers(CompletionItem item)
		{
			var sourceManagers = new List<IAsyncCompletionCommitManager>();
			var otherManagers = new List<IAsyncCompletionCommitManager>();
			Assembly sourceAssembly = item.Source?.GetType().Assembly;
			foreach (var lazyManager in _commitManagers)
			{
				try
				{
					var manager = lazyManager.Value;
					if (manager != null)
					{
						if (sourceAssembly != null && manager.GetType().Assembly == sourceAssembly)
							sourceManagers.Add(manager);
						else
							otherManagers.Add(manager);
					}
				}
				catch
				{
				}
			}

			if (sourceManagers.Count > 1)
			{
				// prefer the commit manager that lives beside the completion source
				string sourceNamespace = item.Source?.GetType().Namespace;
				for (int i = 0; i < sourceManagers.Count; i++)
				{
					if (string.Equals(sourceNamespace, sourceManagers[i].GetType().Namespace))
					{
						if (i == 0)
							break;

						var manager = sourceManagers[i];
						sourceManagers.RemoveAt(i);
						sourceManagers.Insert(0, manager);
						break;
					}
				}
			}

			if (sourceManagers.Count > 0)
				otherManagers.InsertRange(0, sourceManagers);

			return otherManagers.ToArray();
		}

		/// <summary>
		/// A zero commit character carries no key, so the physical key state is read to tell Tab
		/// from Enter; any other value is cast directly.
		/// </summary>
		private char GetCommitChar(ushort commitChar)
		{
			if (commitChar == 0)
			{
				if (IsKeyPressed(Keys.Tab))
					return '\t';
				if (IsKeyPressed(Keys.Return))
					return '\r';
			}

			return (char)commitChar;
		}

		/// <summary>
		/// Builds the characters to try: the raw cCommit, its key-derived substitute, and Tab for
		/// Enter or Tab commits. Example: cCommit 0 while Enter is held gives '\0', '\r', '\t'.
		/// Managers are tried in GetApplicableCommitManagers order within one 1-second budget; if
		/// none handles the commit and time remains, the applicable span is replaced with
		/// InsertText. pbstrCompleteWord is always empty, and a timeout or error returns
		/// E_INVALIDARG.
		/// </summary>
		public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord)
		{
			if (!_disposed && GetSession() != null)
			{
				if (iIndex >= 0 && iIndex < _listContext.GetItemCount())
				{
					try
					{
						using CancellationTokenSource cts = new(TimeSpan.FromMilliseconds(1000));

						var item = _listContext.GetItem(iIndex);
						if (item == null)
						{
							pbstrCompleteWord = "";
							return VSConstants.E_INVALIDARG;
						}

						pbstrCompleteWord = "";
						List<char> commitChars = new List<char>();
						commitChars.Add((char)cCommit);
						var c = GetCommitChar(cCommit);
						if (!commitChars.Contains(c))
							commitChars.Add(c);
						if (c == '\r' || c == '\t')
						{
							// Add TAB because all line commit chars (ie. ENTER, etc) also must work for TAB
							if (!commitChars.Contains('\t'))
								commitChars.Add('\t');
						}

						var commitManagers = GetApplicableCommitManagers(item);
						foreach (var commitManager in commitManagers)
						{
							if (TryCommitWith(commitManager))
								return VSConstants.S_OK;

							if (cts.IsCancellationRequested)
								break;
						}

						// none of the commit managers handled the commit so we'll commit the partial word
						if (!cts.IsCancellationRequested)
						{
							ApplyText(GetSession().ApplicableToSpan.TextBuffer, GetSession().ApplicableToSpan, item.InsertText);
							return VSConstants.S_OK;
						}

						// Returns true, which stops the search, when the manager cancels, time
						// runs out, a non-None behavior is reported, the buffer was edited, or the
						// span already holds the insert text. Returns false as soon as a character
						// goes unhandled, so the next manager is tried. If every character was
						// handled without those signals, it still counts as committed. A null
						// buffer or an exception gives false.
						bool TryCommitWith(IAsyncCompletionCommitManager commitManager)
						{
							if (commitManager == null)
								return false;

							try
							{
								ITextBuffer textBuffer = GetSession().ApplicableToSpan.TextBuffer;
								if (textBuffer != null)
								{
									int handledCount = 0;
									// Captured before any character is tried, so an edit made by
									// the manager shows up as a changed ReiteratedVersionNumber.
									ITextVersion version = textBuffer.CurrentSnapshot.Version;
									foreach (var commitChar in commitChars)
									{
										var commitResult = commitManager.TryCommit(GetSession(), textBuffer, item, commitChar, cts.Token);
										if (commitResult.Behavior == CommitBehavior.CancelCommit || cts.Token.IsCancellationRequested)
											return true;

										if (!commitResult.IsHandled)
											return false;

										if (commitResult.Behavior != CommitBehavior.None
											|| version.ReiteratedVersionNumber != textBuffer.CurrentSnapshot.Version.ReiteratedVersionNumber
											|| IsTextEqual(textBuffer, GetSession().ApplicableToSpan, item.InsertText))
											return true;

										handledCount++;
									}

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
					}
					catch (Exception ex)
					{
						LogException(ex);
					}
				}
			}

			pbstrCompleteWord = "";
			return VSConstants.E_INVALIDARG;
		}

		/// <summary>
		/// Ordinal comparison of the span's current text with the item text; any exception is
		/// logged and reported as not equal.
		/// </summary>
		private static bool IsTextEqual(ITextBuffer textBuffer, ITrackingSpan span, string itemText)
		{
			try
			{
				var snapshotSpan = span.GetSpan(textBuffer.CurrentSnapshot);
				return itemText.Equals(snapshotSpan.GetText(), StringComparison.Ordinal);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}

			return false;
		}

		/// <summary>
		/// Skips the edit when the span already holds the text, so nothing is written when nothing
		/// would change; exceptions are logged.
		/// </summary>
		private static void ApplyText(ITextBuffer textBuffer, ITrackingSpan span, string itemText)
		{
			try
			{
				var snapshotSpan = span.GetSpan(textBuffer.CurrentSnapshot);
				if (itemText.Equals(snapshotSpan.GetText(), StringComparison.Ordinal))
				{
					return;
				}

				using var edit = textBuffer.CreateEdit();
				edit.Replace(snapshotSpan, itemText);
				edit.Apply();
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// Writes the message and stack trace to the log through VaManagedService.
		/// </summary>
		private static void LogException(Exception ex)
		{
			string msg = "ERROR: VaAsyncCompletionSet Exception Caught:\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n";
			VaManagedService.Get().WriteToLog(msg);
		}

		/// <summary>
		/// Dismiss is called when the completion session ends, regardless of whether the list was committed or not.
		/// </summary>
		public void Dismiss()
		{
			try
			{
				var session = GetSession();
				if (session != null && !session.IsDismissed)
				{
					session.Dismiss();
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			finally
			{
				_disposed = true;
				SetSession(null);
			}
		}

		/// <summary>
		/// GetKeyState sets the high-order bit of its result while the key is down.
		/// </summary>
		internal static bool IsKeyPressed(Keys vKey)
		{
			return (NativeMethods.GetKeyState(vKey) & 0x8000) != 0;
		}

		private class NativeMethods
		{
			[DllImport("User32.dll", EntryPoint = "GetKeyState")]
			internal static extern short GetKeyState(Keys vKey);
		}

		/// <summary>
		/// Subscribes to ChangedHighPriority on construction and unsubscribes on Dispose; the flag
		/// becomes true on any buffer change and stays so until SetHasChanged(false).
		/// </summary>
		private class TextChangeWatcher : IDisposable
		{
			private ITextBuffer _textBuffer;
			private bool _changed;

			public TextChangeWatcher(ITextBuffer textBuffer)
			{
				_textBuffer = textBuffer;
				_textBuffer.ChangedHighPriority += TextBuffer_ChangedHighPriority;
			}

			public void Dispose()
			{
				_textBuffer.ChangedHighPriority -= TextBuffer_ChangedHighPriority;
			}

			public bool GetHasChanged()
			{
				return _changed;
			}

			public void SetHasChanged(bool changed)
			{
				_changed = changed;
			}

			private void TextBuffer_ChangedHighPriority(object sender, TextContentChangedEventArgs e)
			{
				SetHasChanged(true);
			}
		}

		/// <summary>
		/// The selected index is fixed at construction; IndexOf gives -1 when the selected item is
		/// null or absent from the items. The soft index equals the selected index only when soft
		/// selection is in use; otherwise it stays -1.
		/// </summary>
		internal class CompletionItemList
		{
			private IList<CompletionItem> _items;
			private readonly int _selectedIndex = -1;
			private int _softSelectionIndex = -1;

			public CompletionItemList(ComputedCompletionItems computedItems)
			{
				_items = computedItems.Items.ToList();
				_selectedIndex = _items.IndexOf(computedItems.SelectedItem);
				if (computedItems.UsesSoftSelection)
					SetSoftSelectionIndex(GetSelectedIndex());
			}

			public int GetItemCount()
			{
				return _items.Count;
			}

			public int GetSelectedIndex()
			{
				return _selectedIndex;
			}

			public int GetSoftSelectionIndex()
			{
				return _softSelectionIndex;
			}

			public void SetSoftSelectionIndex(int index)
			{
				_softSelectionIndex = index;
			}

			/// <summary>
			/// An out-of-range index returns null rather than throwing.
			/// </summary>
			public CompletionItem GetItem(int index)
			{
				if (index >= 0 && index < _items.Count)
					return _items[index];

				return null;
			}
		}
	}
}

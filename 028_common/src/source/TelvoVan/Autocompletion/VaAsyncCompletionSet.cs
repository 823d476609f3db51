/*
 * Presents an async completion session's computed items through the older IVsCompletionSet
 * interface, so that a list driven by that interface can show and commit them. ItemSource holds an
 * immutable copy of the items and their selection. The set answers count, display text, glyph,
 * description, extent and best-match queries from that copy. OnCommit passes the chosen item to
 * commit managers, ordered by assembly and namespace, and otherwise replaces the applicable span
 * with the item's InsertText. Glyph bitmaps live in a static image list shared by every instance.
 * Dismiss marks the set dismissed and drops the session, after which item queries return failure
 * codes.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DradaVia.VisualAssist.Extensibility;
using DradaVia.VisualAssist.Interop;
using VaWPFTheming;

namespace DradaVia.VisualAssist.LanlaRia {
	class VaAsyncCompletionSet : Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet {
		/// <summary>
		/// Key under which a computed description string is stored in an item's property bag, so
		/// GetDescriptionText asks the source only once per item.
		/// </summary>
		private const string DescriptionPropertyName = "_va_description";

		/// <summary>
		/// Returns the vertical DPI of the visual; if the theming helper throws, it falls back to
		/// 96, the unscaled baseline that makes glyphs exactly 16 pixels.
		/// </summary>
		int
		GetDpi(System.Windows.Media.Visual visual) {
			try {
				var vec = VaWPFTheming.DpiHelper.GetDpi(visual, true, true);
				return (int)vec.Y;
			}
			catch (Exception) { }
			return 96;
		}

		/// <summary>
		/// Shared by all completion sets; the position of a bitmap in this list is the glyph index
		/// handed back to the host through piGlyph.
		/// </summary>
		private static readonly System.Windows.Forms.ImageList _imageList = new System.Windows.Forms.ImageList();
		/// <summary>
		/// Kept in step with the image list: the moniker at position i is the one whose bitmap was
		/// added at image position i.
		/// </summary>
		private static readonly List<ImageMoniker> _imageMonikerList = new List<ImageMoniker>();

		class NativeMethods {
			/// <summary>
			/// GetKeyState reports the state of a virtual key as of the current input message;
			/// GetCommitCharByKeyDown tests its high bit to see if the key is down.
			/// </summary>
			[DllImport("User32.dll")]
			internal static extern short GetKeyState(System.Windows.Forms.Keys vKey);
		}

		/// <summary>
		/// Sets Changed once the buffer raises a high-priority change and keeps it set; Dispose
		/// must be called to unsubscribe the handler from the buffer.
		/// </summary>
		class BufferChangesMonitor : IDisposable {
			private ITextBuffer _buff;

			public BufferChangesMonitor(ITextBuffer buff) {
				_buff = buff;
				_buff.ChangedHighPriority += Buff_ChangedHighPriority;
			}

			public void Dispose() {
				_buff.ChangedHighPriority -= Buff_ChangedHighPriority;
			}

			public bool Changed { get; set; } = false;

			private void Buff_ChangedHighPriority(object sender, TextContentChangedEventArgs e) {
				Changed = true;
			}
		}

		/// <summary>
		/// Immutable copy of one computed item list plus its hard and soft selection, read by index
		/// from the IVsCompletionSet methods.
		/// </summary>
		internal class ItemSource {
			public int SelectedIndex { get; } = -1;
			public int SoftSelectedIndex { get; set; } = -1;

			public ItemSource(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.ComputedCompletionItems items) {
				itemArr = items.Items.ToImmutableArray();
				// IndexOf yields -1 when the selected item is null or not in the list, and
				// GetBestMatch then reports failure.
				SelectedIndex = itemArr.IndexOf(items.SelectedItem);

				// Soft selection is recorded by making SoftSelectedIndex equal SelectedIndex;
				// GetBestMatch compares the two to decide whether to send GBM_SELECT.
				if (items.UsesSoftSelection) {
					SoftSelectedIndex = SelectedIndex;
				}
			}

			public int Count => itemArr.Length;

			/// <summary>
			/// Returns null rather than throwing for an out-of-range index.
			/// </summary>
			public Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem GetItem(int index) {
				if (index >= 0 && index < itemArr.Length) {
					return itemArr[index];
				}
				return null;
			}

			private System.Collections.Immutable.ImmutableArray<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem> itemArr;
		}

		private readonly Microsoft.VisualStudio.Shell.Interop.IVsImageService2 _imageService;
		private readonly Microsoft.VisualStudio.Threading.JoinableTaskContext _joinableTaskContext;
		internal Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession Session { get; set; }
		private readonly IEnumerable<Lazy<IAsyncCompletionCommitManager>> _commitManagers;
		private bool dismissed = false;

		private ItemSource Items { get; }
		private VaAsyncCompletionService Service { get; }

		/// <summary>
		/// Must run on the UI thread; it also resizes the shared glyph cache to the view's DPI
		/// before any glyph index is given out.
		/// </summary>
		internal VaAsyncCompletionSet(VaAsyncCompletionService service, Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession session, ItemSource context, Microsoft.VisualStudio.Threading.JoinableTaskContext taskContext, IEnumerable<Lazy<IAsyncCompletionCommitManager>> commitManagers, Microsoft.VisualStudio.Shell.Interop.IVsImageService2 imageService) {
			ThreadHelper.ThrowIfNotOnUIThread();

			Service = service;
			Session = session;
			Items = context;
			_imageService = imageService;
			_joinableTaskContext = taskContext;
			_commitManagers = commitManagers;

			if (_imageService != null) {
				var wpfTextView = session.TextView as Microsoft.VisualStudio.Text.Editor.IWpfTextView;
				if (wpfTextView != null) {
					int dpi = GetDpi(wpfTextView.VisualElement);
					// Scales the 16-pixel logical glyph size by DPI: at 144 DPI, 144 / 96 * 16 =
					// 24, giving 24x24; at 96 DPI it stays 16x16.
					var imageSize = new Size((int)Math.Round(dpi / 96.0 * 16), (int)Math.Round(dpi / 96.0 * 16));
					// Only a size change clears the images; each moniker already known is then
					// fetched again at the new size so existing glyph indices keep pointing at the
					// same icons.
					if (_imageList.ImageSize != imageSize) {
						_imageList.Images.Clear();
						_imageList.ImageSize = imageSize;
						_imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;

						if (_imageService != null) {
							IVsImageService2 imageService2 = imageService;
							var cbAttributes = new ImageAttributes() {
								Dpi = dpi,
								Format = (uint)_UIDataFormat.DF_WinForms,
								ImageType = (uint)_UIImageType.IT_Bitmap,
								LogicalHeight = 16,
								LogicalWidth = 16,
								StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
								Flags = (uint)_ImageAttributesFlags.IAF_RequiredFlags,
							};
							foreach (var imageMoniker in _imageMonikerList) {
								var imageObject = imageService2.GetImage(imageMoniker, cbAttributes);
								if (imageObject != null) {
									object imageData;
									imageObject.get_Data(out imageData);
									var bitmap = imageData as System.Drawing.Bitmap;
									if (bitmap != null) {
										_imageList.Images.Add(bitmap);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Tells the host the initial extent is known, so it calls GetInitialExtent.
		/// </summary>
		public uint GetFlags() {
			return (uint)(UpdateCompletionFlags.CSF_INITIALEXTENTKNOWN);
		}

		public int GetCount() {
			return Items.Count;
		}

		/// <summary>
		/// Gives the item's DisplayText, or its FilterText when that is empty, and a glyph index;
		/// icons not seen before are fetched and added to the shared cache on demand.
		/// </summary>
		public int GetDisplayText(int iIndex, out string ppszText, int[] piGlyph) {
			ThreadHelper.ThrowIfNotOnUIThread("GetDisplayText");

			try {
				// Dismissed sets and out-of-range indices fall through to the end, which returns
				// E_FAIL with empty text and glyph 0.
				if (!dismissed && iIndex >= 0 && iIndex < Items.Count) {
					var item = Items.GetItem(iIndex);
					ppszText = item.DisplayText;
					if (string.IsNullOrEmpty(ppszText)) {
						ppszText = item.FilterText;
					}

					if (item.Icon == null) {
						// Items without an icon get glyph 0, which is simply whatever image sits
						// first in the shared list.
						piGlyph[0] = 0;
						return (int)Constants.S_OK;
					}

					var im = item.Icon.ImageId.ToImageMoniker();
					var i = _imageMonikerList.IndexOf(im);
					if (i >= 0) {
						piGlyph[0] = i;
						return (int)Constants.S_OK;
					}
					else {
						if (_imageService != null) {
							int dpi = GetDpi(((Session?.TextView as Microsoft.VisualStudio.Text.Editor.IWpfTextView))?.VisualElement);
							var cbAttributes = new ImageAttributes() {
								Dpi = dpi,
								Format = (uint)_UIDataFormat.DF_WinForms,
								ImageType = (uint)_UIImageType.IT_Bitmap,
								LogicalHeight = 16,
								LogicalWidth = 16,
								StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
								Flags = (uint)_ImageAttributesFlags.IAF_RequiredFlags,
							};
							var imageObject = _imageService.GetImage(im, cbAttributes);
							if (imageObject != null) {
								object imageData;
								imageObject.get_Data(out imageData);
								var bitmap = imageData as System.Drawing.Bitmap;
								if (bitmap != null) {
									// The new index is read before Add, so it equals the position
									// the bitmap takes; the moniker is appended right after to
									// keep both lists aligned.
									i = _imageList.Images.Count;
									_imageList.Images.Add(bitmap);
									_imageMonikerList.Add(im);
									piGlyph[0] = i;
									return (int)Constants.S_OK;
								}
							}
						}
					}
					piGlyph[0] = 0;
					return (int)Constants.S_OK;
				}
			}
			catch (Exception e) {
				OnException(e);
			}
			ppszText = "";
			piGlyph[0] = 0;
			return (int)Constants.E_FAIL;
		}

		/// <summary>
		/// Reading Handle makes the WinForms list create its native image list if it has none yet.
		/// </summary>
		public int GetImageList(out IntPtr phImages) {
			phImages = _imageList.Handle;
			return (int)Constants.S_OK;
		}

		/// <summary>
		/// Shortens text over maxLen to maxLen - 3 characters plus "...", with maxLen raised to at
		/// least 5: "abcdefghij" with maxLen 5 becomes "ab...".
		/// </summary>
		static string CropText(string str, int maxLen = 30) {
			if (str == null) {
				return str;
			}

			if (maxLen < 5) {
				maxLen = 5;
			}

			if (str.Length > maxLen) {
				return str.Substring(0, maxLen - 3) + "...";
			}
			return str;
		}

		/// <summary>
		/// Concatenates the text of every run with no separator, dropping format characters.
		/// </summary>
		static string ClassifiedTextElementToString(ClassifiedTextElement cte) {
			var result = new StringBuilder();
			foreach (var run in cte.Runs) {
				AppendExcludingFormat(result, (run.Text));
			}
			return result.ToString();
		}

		/// <summary>
		/// Writes one line per child: classified text is flattened, and other elements appear only
		/// when ToString returns something other than their type name.
		/// </summary>
		static string ContainerElementToString(ContainerElement ce) {
			var result = new StringBuilder();
			foreach (var form in ce.Elements) {
				var cte = form as ClassifiedTextElement;
				if (cte != null) {
					result.AppendLine(ClassifiedTextElementToString(cte));
				}
				else {
					string t1 = form.GetType().ToString();
					string t2 = form.ToString();
					if (string.CompareOrdinal(t1, t2) != 0) {
						result.AppendLine(t2);
					}
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Tries conversions in a fixed order and returns the first that applies: container,
		/// classified text, TextBlock runs, content control holding a TextBlock, IConvertible, a
		/// type converter, then an overridden ToString. Null or no match gives an empty string.
		/// </summary>
		static string ObjectToString(object obj) {
			try {
				if (obj != null) {
					{
						var ce = obj as ContainerElement;
						if (ce != null) {
							return ContainerElementToString(ce);
						}
					}

					{
						var cte = obj as ClassifiedTextElement;
						if (cte != null) {
							return ClassifiedTextElementToString(cte);
						}
					}

					{
						var tb = obj as TextBlock;
						if (tb != null) {
							var result = new StringBuilder();
							foreach (var x in tb.Inlines) {
								var run = x as Run;
								if (run != null) {
									AppendExcludingFormat(result, (run.Text));
								}
							}
							return result.ToString();
						}
					}

					{
						var ctrl = obj as ContentControl;
						if (ctrl != null) {
							var tb = ctrl.Content as TextBlock;
							if (tb != null) {
								var result = new StringBuilder();
								foreach (var x in tb.Inlines) {
									var run = x as Run;
									if (run != null) {
										AppendExcludingFormat(result, (run.Text));
									}
								}
								return result.ToString();
							}
						}
					}

					{
						// Covers strings and primitive values.
						var cvt = obj as IConvertible;
						if (cvt != null) {
							return Convert.ToString(cvt);
						}
					}

					{
						var tc = TypeDescriptor.GetConverter(obj);
						if (tc != null && tc.CanConvertTo(typeof(string))) {
							return tc.ConvertToString(obj);
						}
					}

					{
						var t1 = obj.GetType().ToString();
						var t2 = obj.ToString();
						if (string.CompareOrdinal(t1, t2) != 0) {
							return t2;
						}
					}
				}
			}
			catch (Exception e) {
				OnException(e);
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns the cached description when present; otherwise blocks the calling thread on the
		/// source's GetDescriptionAsync with a 200 ms cancellation token and caches the text. A
		/// null result is not cached, so it is asked for again next time.
		/// </summary>
		public int GetDescriptionText(int iIndex, out string pbstrDescription) {
			pbstrDescription = null;
			try {
				if (!dismissed && iIndex >= 0 && iIndex < Items.Count) {
					var completion = Items.GetItem(iIndex);

					if (completion.Properties.TryGetProperty(DescriptionPropertyName, out pbstrDescription)) {
						return (int)Constants.S_OK;
					}

					object taskResult = null;
					// Factory.Run rethrows what the task throws; a cancellation exception raised
					// by the source reaches the catch below and the call returns E_INVALIDARG.
					_joinableTaskContext.Factory.Run(async () => {
						using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200))) {
							taskResult = await completion.Source.GetDescriptionAsync(Session, completion, cts.Token);
						}
					});

					if (taskResult == null) {
						pbstrDescription = "";
						return (int)Constants.S_OK;
					}

					pbstrDescription = taskResult as string;
					if (pbstrDescription != null) {
						// AddProperty is reached only after TryGetProperty missed, so the key is
						// not yet in the bag.
						completion.Properties.AddProperty(DescriptionPropertyName, pbstrDescription);
						return (int)Constants.S_OK;
					}

					pbstrDescription = ObjectToString(taskResult);
					completion.Properties.AddProperty(DescriptionPropertyName, pbstrDescription);
					return (int)Constants.S_OK;
				}
			}
			catch (Exception e) {
				OnException(e);
			}

			pbstrDescription = "";
			return (int)VSConstants.E_INVALIDARG;
		}

		/// <summary>
		/// Copies str except characters in the Unicode Format category, such as a soft hyphen or
		/// zero-width joiner, which would otherwise reach the tooltip text.
		/// </summary>
		static void AppendExcludingFormat(StringBuilder sb, string str) {
			foreach (var ch in str) {
				if (UnicodeCategory.Format != char.GetUnicodeCategory(ch)) {
					sb.Append(ch);
				}
			}
		}

		/// <summary>
		/// Reports the applicable span as a line plus start and end columns relative to the start
		/// of that line: a line beginning at position 100 with a span covering 104 to 107 gives
		/// columns 4 and 7.
		/// </summary>
		public int GetInitialExtent(out int piLine, out int piStartCol, out int piEndCol) {
			try {
				if (!dismissed && Session != null) {
					var span = Session.ApplicableToSpan;
					var snapshot = span.TextBuffer.CurrentSnapshot;
					var start = span.GetStartPoint(snapshot);
					var end = span.GetEndPoint(snapshot);

					var lineInfo = snapshot.GetLineFromPosition(start.Position);

					piLine = lineInfo.LineNumber;
					piStartCol = start - lineInfo.Extent.Start;
					piEndCol = end - lineInfo.Extent.Start;
					return (int)Constants.S_OK;
				}
			}
			catch (Exception e) {
				OnException(e);
			}
			piLine = 0;
			piStartCol = 0;
			piEndCol = 0;
			return (int)Constants.E_FAIL;
		}

		/// <summary>
		/// Ignores the typed text and returns the selection computed by the async session;
		/// GBM_SELECT is added whenever the soft index differs from the hard one, meaning the item
		/// is fully selected.
		/// </summary>
		public int GetBestMatch(string pszSoFar, int iLength, out int piIndex, out uint pdwFlags) {
			pdwFlags = 0;
			try {
				if (!dismissed && Items != null && Items.Count > 0 && Items.SelectedIndex >= 0) {
					if (Items.SoftSelectedIndex != Items.SelectedIndex) {
						pdwFlags |= (uint)UpdateCompletionFlags.GBM_SELECT;
						Items.SoftSelectedIndex = -1;
					}

					piIndex = Items.SelectedIndex;
					return (int)Constants.S_OK;
				}
			}
			catch (Exception e) {
				OnException(e);
			}
			piIndex = 0;
			return (int)Constants.E_FAIL;
		}

		/// <summary>
		/// Compares the span's current text ordinally with insertText; any exception is logged and
		/// treated as not equal.
		/// </summary>
		private static bool SpanTextEqualsTo(ITextBuffer textBuffer, ITrackingSpan applicableToSpan, string insertText) {
			try {
				var snapshotSpan = applicableToSpan.GetSpan(textBuffer.CurrentSnapshot);
				return insertText.Equals(snapshotSpan.GetText(), StringComparison.Ordinal);
			}
			catch (Exception e) {
				OnException(e);
			}
			return false;
		}

		/// <summary>
		/// Replaces the applicable span with insertText in one edit, and does nothing when the text
		/// already matches, so the buffer gets no empty change.
		/// </summary>
		private static void InsertIntoBuffer(ITextBuffer textBuffer, ITrackingSpan applicableToSpan, string insertText) {
			try {
				var snapshotSpan = applicableToSpan.GetSpan(textBuffer.CurrentSnapshot);

				if (insertText.Equals(snapshotSpan.GetText(), StringComparison.Ordinal)) {
					return;
				}

				using (var textEdit = textBuffer.CreateEdit()) {
					textEdit.Replace(snapshotSpan, insertText);
					textEdit.Apply();
				}
			}
			catch (Exception e) {
				OnException(e);
			}
		}

		/// <summary>
		/// Writes the message and stack trace to the log; callers then return a failure code
		/// instead of letting the exception reach the host.
		/// </summary>
		private static void OnException(Exception e) {
			string msg = "ERROR: VaAsyncCompletionSet Exception Caught:\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
			VaManagedService.Get().WriteToLog(msg);
		}

		/// <summary>
		/// Orders managers from the item source's assembly first, and among those moves the first
		/// one whose namespace matches the item's type namespace to the front. A, B from the
		/// source's assembly with only B matching, plus C from elsewhere, yields B, A, C.
		/// </summary>
		private IAsyncCompletionCommitManager[] GetSortedCommitManagers(CompletionItem item) {
			var firstManagers = new List<IAsyncCompletionCommitManager>();
			var secondManagers = new List<IAsyncCompletionCommitManager>();

			var itemAssembly = item.Source?.GetType().Assembly;

			foreach (var lazy in _commitManagers) {
				try {
					// A manager whose lazy creation throws is skipped.
					var man = lazy.Value;
					if (man != null) {
						if ((itemAssembly != null) && (man.GetType().Assembly == itemAssembly)) {
							firstManagers.Add(man);
						}
						else {
							secondManagers.Add(man);
						}
					}
				}
				catch { }
			}

			// Prioritize managers according to item namespace to resolve conflicts
			if (firstManagers.Count > 1) {
				var itemNamespace = item.GetType().Namespace;
				for (int i = 0; i < firstManagers.Count; i++) {
					if (string.Equals(itemNamespace, firstManagers[i].GetType().Namespace)) {
						if (i != 0) {
							var selectedManager = firstManagers[i];
							firstManagers.RemoveAt(i);
							firstManagers.Insert(0, selectedManager);
						}
						break; // Only 1 manager is allowed to have top priority
					}
				}
			}

			// Put managers of the same assembly in front
			if (firstManagers.Count > 0) {
				secondManagers.InsertRange(0, firstManagers);
			}

			return secondManagers.ToArray();
		}

		/// <summary>
		/// When the host passes no character, the physically pressed key decides: Tab gives '\t',
		/// else Return gives '\r', else the zero character is returned as is.
		/// </summary>
		private char GetCommitCharByKeyDown(ushort passedChar) {
			static bool IsKeyDown(System.Windows.Forms.Keys vKey) {
				return (NativeMethods.GetKeyState(vKey) & 0x8000) != 0;
			}

			if (passedChar == 0) {
				if (IsKeyDown(System.Windows.Forms.Keys.Tab)) {
					return '\t';
				}
				else if (IsKeyDown(System.Windows.Forms.Keys.Return)) {
					return '\r';
				}
			}

			return (char)passedChar;
		}

		/// <summary>
		/// Tries each sorted commit manager with every commit character inside a one-second budget,
		/// and inserts InsertText itself if none finishes the commit and time is left.
		/// pbstrCompleteWord is always returned empty.
		/// </summary>
		public int OnCommit(string pszSoFar, int iIndex, int fSelected, ushort cCommit, out string pbstrCompleteWord) {
			if (!dismissed && Session != null && iIndex >= 0 && iIndex < Items.Count) {
				try {
					using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1000));
					var completion = Items.GetItem(iIndex);
					if (completion == null) {
						pbstrCompleteWord = "";
						return (int)VSConstants.E_INVALIDARG;
					}

					pbstrCompleteWord = "";
					var commitChars = new List<char>();

					// Returns true when the commit should stop with success: the manager
					// cancelled, time ran out, the buffer changed, the span already holds
					// InsertText, or every character was handled with no change; an unhandled
					// character returns false and moves on to the next manager.
					bool TryCommitWithManager(IAsyncCompletionCommitManager manager) {
						if (manager != null) {
							try {
								var textBuffer = Session.ApplicableToSpan.TextBuffer;
								if (textBuffer != null) {
									int commitCount = 0;
									var backupVersion = textBuffer.CurrentSnapshot.Version;

									foreach (var commitChar in commitChars) {
										var res = manager.TryCommit(Session, textBuffer, completion, commitChar, cts.Token);
										if (res.Behavior == CommitBehavior.CancelCommit || cts.Token.IsCancellationRequested) {
											return true;
										}

										if (!res.IsHandled) {
											return false;
										}

										if (res.Behavior != CommitBehavior.None || (backupVersion.ReiteratedVersionNumber != textBuffer.CurrentSnapshot.Version.ReiteratedVersionNumber) || SpanTextEqualsTo(textBuffer, Session.ApplicableToSpan, completion.InsertText)) {
											// content modified or text insertion complete
											return true;
										}

										++commitCount;
									}

									if (commitCount > 0) { // commit chars count > 0 and no buffer modification
										return true; // Stop the commit chars loop if any of the commit is true
									}
								}
							}
							catch (Exception e) {
								OnException(e);
							}
						}
						return false;
					}

					// Builds the characters to try: passing 0 while Return is held gives '\0',
					// '\r' and then '\t', while passing '(' gives only '('.
					commitChars.Add((char)cCommit);
					var x = GetCommitCharByKeyDown(cCommit);
					if (!commitChars.Contains(x)) {
						commitChars.Add(x);
					}

					// Tab is always offered after Return.
					if (x == '\r' || x == '\t') {
						if (!commitChars.Contains('\t')) {
							commitChars.Add('\t');
						}
					}

					var commitManagers = GetSortedCommitManagers(completion);
					foreach (var man in commitManagers) {
						if (TryCommitWithManager(man)) {
							return (int)Constants.S_OK;
						}
						else if (cts.IsCancellationRequested) {
							break;
						}
					}

					// The fallback edit is skipped after a timeout, so a slow manager does not get
					// its work overwritten.
					if (!cts.IsCancellationRequested) {
						InsertIntoBuffer(Session.ApplicableToSpan.TextBuffer, Session.ApplicableToSpan, completion.InsertText);
						return (int)Constants.S_OK;
					}
				}
				catch (Exception e) {
					OnException(e);
				}
			}

			pbstrCompleteWord = "";
			return (int)VSConstants.E_INVALIDARG;
		}

		/// <summary>
		/// The finally block marks the set dismissed and drops the session even if dismissing the
		/// session throws, so later calls fail instead of using a stale session.
		/// </summary>
		public void Dismiss() {
			try {
				var session = Session;
				if (session != null && !session.IsDismissed) {
					session.Dismiss();
				}
			}
			catch (Exception e) {
				OnException(e);
			}
			finally {
				dismissed = true;
				Session = null;
			}
		}
	}
}

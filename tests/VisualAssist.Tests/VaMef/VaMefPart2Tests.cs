using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Text;
using TextModel;
using Xunit;

namespace VisualAssist.Tests.VaMef
{
    public class VaMefPart2Tests
    {
        [Fact]
        public void CompletionListFindsItemsByTextAndChecksTheCoresIndex()
        {
            var list = new CompletionList<string>(new[] { "alpha", "beta(int)", "gamma" }, s => s);
            Assert.Equal(new[] { 1, 1, 2, -1 }, new[] { list.FindItem("beta(int)"), list.FindItem("beta("), list.FindItem("gamma"), list.FindItem("delta") });
            int Validate(int index, string text, bool ignoreText = false) =>
                list.ValidateItemIndex(new CompletionInfoExchangeEventArgs(null, index, CompletionExchange.ItemHardSelected, text), ignoreText);
            Assert.Equal(2, Validate(2, "gamma"));
            Assert.Equal(0, Validate(2, "alpha"));   // the core's text wins over a stale index
            Assert.Equal(-1, Validate(5, "none"));
            Assert.Equal(2, Validate(2, "alpha", true));
            Assert.Equal("beta(int)", list.GetItem(1));
            Assert.Null(list.GetItem(3));
        }

        [Fact]
        public void CoreMarkersBecomeErrorTagsThatFollowEdits()
        {
            // markers on lines 10+ (other tests raise markers for lines 1..9 at the same time)
            var buffer = new TextBuffer(string.Concat(Enumerable.Repeat("\n", 10)) + "int mian;\nfoo bar;\n");
            var service = VaManagedService.Get();
            using (var tagger = new VaErrorTagger(buffer, v => true))
            {
                var ids = new List<int>();
                List<string> Tags() => tagger.GetTags(new NormalizedSnapshotSpanCollection(new SnapshotSpan(buffer.CurrentSnapshot, 0, buffer.CurrentSnapshot.Length)))
                    .Where(t => ids.Contains(t.Tag.MarkerId))
                    .Select(t => $"{t.Tag.ErrorType}:{t.Span.GetText()}:{(t.Tag as VaSpellingErrorTag)?.MisspelledText}").ToList();

                ids.Add(service.CreateMarker(10, 4, 4, VaErrorTagger.SpellingErrorMarker, null));
                ids.Add(service.CreateMarker(20, 3, VaErrorTagger.SyntaxErrorMarker, null));
                ids.Add(service.CreateMarker(11, 0, 3, 7, null));   // not an error marker
                Assert.Equal(new[] { "VA Spelling Error:mian:mian", "VA Syntax Error:foo:" }, Tags());

                buffer.Insert(10, "  ");
                Assert.Equal(new[] { "VA Spelling Error:mian:mian", "VA Syntax Error:foo:" }, Tags());

                service.InvalidateMarker(null, ids[0]);
                Assert.Equal(new[] { "VA Syntax Error:foo:" }, Tags());
                service.InvalidateMarkers(null, VaErrorTagger.SpellingErrorMarker, 11, 11);
                Assert.Single(Tags());
                service.InvalidateMarkers(null, VaErrorTagger.SyntaxErrorMarker, 11, -1);
                Assert.Empty(Tags());
            }
        }

        private sealed class NativeCallback : FindReferenceTreeCallback
        {
            public NativeCallback(IntPtr obj) : base(obj) { }

            // A native object whose vtable holds the given delegates in FindReferenceTreeCallback's order.
            public static IntPtr Create(List<string> calls, List<Delegate> keepAlive)
            {
                keepAlive.AddRange(new Delegate[]
                {
                    new GotoReferenceDelegate((t, id, isFile) => { calls.Add($"goto {id} {isFile}"); return true; }),
                    new GetReferenceStringDelegate((t, id, type) => $"ref {id} {type}"),
                    new ShowContextMenuDelegate((t, sel, levels) => { calls.Add($"menu {sel} {levels}"); return false; }),
                    new OnTreeKeyDownDelegate((t, key) => key == 13),
                    new HideReferenceDelegate((t, id, refs, files) => { calls.Add($"hide {id} {refs} {files}"); return true; }),
                    new SpecialItemActionDelegate((t, type) => calls.Add($"special {type}")),
                    new OnCountsUpdatedDelegate((t, total, filtered) => calls.Add($"counts {total} {filtered}")),
                    new GetDoHighlightDelegate(t => true),
                });
                IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * keepAlive.Count);
                for (int i = 0; i < keepAlive.Count; i++)
                    Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(keepAlive[i]));
                IntPtr obj = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(obj, vtable);
                return obj;
            }
        }

        [Fact]
        public void FindReferenceCallbackCallsTheNativeVtableInOrder()
        {
            var calls = new List<string>();
            var keepAlive = new List<Delegate>();
            var callback = new NativeCallback(NativeCallback.Create(calls, keepAlive));
            Assert.True(callback.GotoReference(7, true));
            Assert.Equal("ref 7 3", callback.GetReferenceString(7, FindReferenceStringType.reference_tooltip));
            Assert.False(callback.ShowContextMenu(true, 2));
            Assert.True(callback.OnTreeKeyDown(13));
            Assert.False(callback.OnTreeKeyDown(27));
            Assert.True(callback.HideReference());
            callback.SpecialItemAction(4);
            callback.OnCountsUpdated(10, 3);
            Assert.True(callback.GetDoHighlight());
            Assert.Equal(new[] { "goto 7 True", "menu True 2", $"hide {uint.MaxValue} 0 0", "special 4", "counts 10 3" }, calls);
            GC.KeepAlive(keepAlive);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Classification;
using Xunit;

namespace VisualAssist.Tests.VaMef
{
    public class VaMefTests
    {
        [Fact]
        public void CompletionMapFallsBackToTheSimplifiedKeyAndKeepsOrder()
        {
            Assert.Equal("foo_1", VaCompletionMap<int>.SimpleSort("★ \tfoo_1(int)"));
            var map = new VaCompletionMap<string>(4);
            map.Add("a", "★ alpha(int)");
            map.Add("b", "beta");
            Assert.True(map.TryGetValue("alpha(long)", out string v, out int i));
            Assert.Equal(("a", 0), (v, i));
            Assert.True(map.TryGetValue("beta", out v, out i));
            Assert.Equal(("b", 1), (v, i));
            Assert.False(map.TryGetValue("gamma(", out v, out i));
            Assert.Equal(-1, i);
        }

        [Fact]
        public void OptionsDialogIsOpenedThroughVAOpsWinNetsLoader()
        {
            // E_FAIL when VAOpsWinNet.Loader.ShowOptionsDialog is not found; found, it is called (and fails here on
            // WPF under Mono, or on the missing callbacks of the core). VAOpsWinNet is taken loaded, as the runner's
            // copies do not lie beside each other.
            GC.KeepAlive(typeof(VAOpsWinNet.NativeFunctions));
            Assert.Throws<TargetInvocationException>(() => new VaMefService().OpenWPFOptionsDialog(IntPtr.Zero));
        }

        [Fact]
        public void MacroQueueRunsWorkInOrderAndDropsPendingWork()
        {
            using (var queue = new EnhancedMacroResolverQueue<string>())
            {
                var gate = new ManualResetEventSlim();
                int first = queue.Enqueue(() => { gate.Wait(); return "first"; });
                int dropped = queue.Enqueue(() => "dropped");
                int last = queue.Enqueue(() => "last", true);
                gate.Set();
                string result = null;
                Assert.True(SpinWait.SpinUntil(() => queue.TryTakeResult(last, out result, true), 5000));
                Assert.Equal("last", result);
                Assert.False(queue.TryTakeResult(last, out result));
                Assert.False(queue.TryTakeResult(dropped, out result));
                queue.Stop();
            }
            Assert.Throws<ArgumentNullException>(() => new EnhancedMacroResolverQueue<int>().Enqueue(null));
        }

        [Fact]
        public void ShaderExtensionsAreNormalisedAndSemanticNamesMatchCase()
        {
            var type = typeof(ShaderContentTypeAssigner).GetNestedType("ShaderExtensionList", BindingFlags.NonPublic);
            var list = (IEnumerable<string>)Activator.CreateInstance(type, "fx; .HLSLI;;bad/ext ; usf");
            Assert.Equal(new[] { ".fx", ".hlsli", ".usf" }, list.ToArray());
            Assert.True((bool)type.GetMethod("ContainsExtension").Invoke(list, new object[] { ".FX" }));
            Assert.True((bool)type.GetProperty("IsEmpty").GetValue(Activator.CreateInstance(type, (string)null)));

            Assert.True(ShaderContentTypeAssigner.IsSemanticName("SV_Position"));
            Assert.False(ShaderContentTypeAssigner.IsSemanticName("sv_position"));
            Assert.False(ShaderContentTypeAssigner.IsSemanticName(""));
        }

        [Fact]
        public void LineValueCacheForgetsALineWhenItsVersionChanges()
        {
            var buffer = new TextModel.TextBuffer("int a;\nint b;\n");
            var cache = (LineValueCache<ClassificationFlags>)typeof(LineValueCache<ClassificationFlags>)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Microsoft.VisualStudio.Text.ITextBuffer) }, null)
                .Invoke(new object[] { buffer });
            cache.SetValue(1, 4, 7, ClassificationFlags.Flag2);
            cache.SetValue(1, 0, 7, ClassificationFlags.Flag4);
            Assert.True(cache.TryGetValue(1, 4, 7, out var flags));
            Assert.Equal(ClassificationFlags.Flag2, flags);
            Assert.False(cache.TryGetValue(1, 4, 8, out flags));

            cache.SetValue(1, 2, 8, ClassificationFlags.Flag3);
            Assert.False(cache.TryGetValue(1, 0, 8, out flags));
            Assert.True(cache.TryGetValue(1, 2, 8, out flags));

            cache.Reset();
            Assert.False(cache.TryGetValue(1, 2, 8, out flags));
        }
    }
}

using System;
using System.Collections.Generic;
using DradaVia.VisualAssist.Interop;
using Microsoft.Win32;
using Xunit;

namespace VisualAssist.Tests.VaInterop
{
    public class VaInteropTests
    {
        private class EchoInvoker : IMethodInvoker
        {
            public object Invoke(string methodName, object[] args) => methodName + ":" + args.Length;
        }

        [Fact]
        public void InvokerBusCallsTheRegisteredInvokerByName()
        {
            var service = VaManagedService.Get();
            var invoker = new EchoInvoker();
            object result = null;
            try
            {
                service.RegisterInvoker("VaInteropTests", invoker);
                Assert.True(service.UseInvoker("VaInteropTests", "Run", new object[] { 1, 2 }, ref result));
                Assert.Equal("Run:2", result);

                result = "untouched";
                Assert.False(service.UseInvoker("NoSuchInvoker", "Run", new object[0], ref result));
                Assert.False(service.UseInvoker("", "Run", new object[0], ref result));
                service.UnregisterInvoker("VaInteropTests");
                Assert.False(service.UseInvoker("VaInteropTests", "Run", new object[0], ref result));
                Assert.Equal("untouched", result);
            }
            finally
            {
                service.UnregisterInvoker("VaInteropTests");
                GC.KeepAlive(invoker);
            }
        }

        [Fact]
        public void CoreNotificationsReachTheSubscribers()
        {
            var service = VaManagedService.Get();
            var seen = new List<string>();
            EventHandler<MarkerAddedEventArgs> added = (s, e) => seen.Add($"add {e.Type} {e.Id} {e.Offset} {e.Length} {e.Line}");
            EventHandler<MarkerAddedEventArgs> throwing = (s, e) => throw new InvalidOperationException();
            EventHandler<MarkerRemovedEventArgs> removed = (s, e) => seen.Add($"remove {e.Type} {e.Id} {e.LineStart} {e.LineEnd}");
            EventHandler<FindStateUpdatedEventArgs> find = (s, e) => seen.Add($"find {e.Text} {e.WholeWord} {e.MatchCase} {e.RegExp}");
            EventHandler<QuickActionEventArgs> quick = (s, e) => seen.Add($"quick {e.Position}");
            EventHandler<TestEventArgs> test = (s, e) => seen.Add($"test {e.Name} {e.IsStarting}");
            EventHandler ast = (s, e) => seen.Add("ast");
            service.MarkerAdded += added;
            service.MarkerRemoved += removed;
            service.FindStateUpdated += find;
            service.QuickActionSuggested += quick;
            service.TestStartingEnding += test;
            service.IsAstEnabledChanged += ast;
            int first, second, third;
            try
            {
                first = service.CreateMarker(3, 4, 5, 2, null);
                second = service.CreateMarker(40, 5, 2, null);
                Assert.Equal(first + 1, second);
                service.InvalidateMarker(null, second);
                service.InvalidateMarkers(null, 2, 1, 9);
                service.FindTextAndCreateMarkers(null, "foo", 1, 0, 1);
                service.RaiseQuickActionSuggested(17);
                service.RaiseTestStartingEnding("SourceLinks.Test", false, true);
                service.RaiseTestStartingEnding("SourceLinks.Test", true, true);
                service.SetAstEnabled(true);
                service.SetAstEnabled(true); // no change, no event
                Assert.True(service.IsAstEnabled());
                service.SetAstEnabled(false);

                service.MarkerAdded += throwing; // a failing subscriber does not stop the core's call
                third = service.CreateMarker(1, 1, 2, null);
            }
            finally
            {
                service.MarkerAdded -= added;
                service.MarkerAdded -= throwing;
                service.MarkerRemoved -= removed;
                service.FindStateUpdated -= find;
                service.QuickActionSuggested -= quick;
                service.TestStartingEnding -= test;
                service.IsAstEnabledChanged -= ast;
            }
            Assert.Equal(new[]
            {
                $"add 2 {first} 4 5 3",
                $"add 2 {second} 40 5 -1",
                $"remove -1 {second} -1 -1",
                "remove 2 -1 1 9",
                "find foo True False True",
                "quick 17",
                "test SourceLinks.Test True",
                "test SourceLinks.Test False",
                "ast",
                "ast",
                $"add 2 {third} 1 1 -1",
            }, seen);
            Assert.Equal(second + 1, third);
        }

        [Fact]
        public void SettingsAreReadFromTheVisualAssistKeyAndTheLicenceStaysOff()
        {
            var settings = VaManagedService.Get().Settings;
            string path = @"Software\TelvoVan\Visual Assist X\VANet" + settings.IdeVersion;
            using (var key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("DoOldStyleMainMenu", 1, RegistryValueKind.DWord);
                key.SetValue("ShaderExtensions", ".hlsl;.fx");
                key.SetValue("CurrentLineVisualStyle", 0x2200, RegistryValueKind.DWord);
                key.SetValue("VaLicensed", 1, RegistryValueKind.DWord);
            }
            try
            {
                Assert.True(settings.DoOldStyleMainMenu);
                Assert.Equal(".hlsl;.fx", settings.ShaderExtensions);
                Assert.Equal(0x2200, settings.CurrentLineVisualStyle);
                Assert.Equal(-1, settings.ColorBuildOutputBg); // absent: the default
                Assert.False(settings.GetBoolSetting("VaLicensed", true));
                Assert.False(settings.IsAttachedToVA());
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(path, true))
                    foreach (var name in new[] { "DoOldStyleMainMenu", "ShaderExtensions", "CurrentLineVisualStyle", "VaLicensed" })
                        key?.DeleteValue(name, false);
            }
        }
    }
}

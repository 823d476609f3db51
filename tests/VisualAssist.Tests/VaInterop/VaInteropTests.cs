using System;
using System.Collections.Generic;
using DradaVia.VisualAssist.Interop;
using Microsoft.Win32;
using Xunit;

namespace VisualAssist.Tests.VaInterop
{
    public class VaInteropTests
    {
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
        public void TheLicenceStaysOffThoughTheRegistrySaysLicensed()
        {
            string path = @"Software\TelvoVan\Visual Assist X\VANet" + VaManagedService.Get().Settings.IdeVersion;
            using (var key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue("VaLicensed", 1, RegistryValueKind.DWord);
            try
            {
                Assert.False(TelvoVan.VaCodeInspections.Settings.VaLicensed);
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(path, true))
                    key?.DeleteValue("VaLicensed", false);
            }
        }
    }
}

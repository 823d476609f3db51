using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist
{
    // Per-view/per-session state kept in the editor's property bags, keyed by type (as ProposalMonitor.TryGetMonitor
    // reads it).
    internal static class VaPropUtils
    {
        public static void SetProperty<T>(IPropertyOwner owner, T value) => owner.Properties[typeof(T)] = value;

        public static bool TryGetProperty<T>(IPropertyOwner owner, out T value) => owner.Properties.TryGetProperty(typeof(T), out value);

        public static bool RemoveProperty(IPropertyOwner owner, Type key) => owner.Properties.RemoveProperty(key);

        // Items VA adds to a session only to keep it open (VaDummyCompletionSourceProvider); the list hides them.
        public static void AddItemToCollapse(ICompletionSession session, Completion item)
        {
            session.Properties.GetOrCreateSingletonProperty("VaItemsToCollapse", () => new List<Completion>()).Add(item);
        }

        public static void RemoveItemToCollapse(ICompletionSession session) => session.Properties.RemoveProperty("VaItemsToCollapse");
    }

    internal static partial class VaUtils
    {
        // VA is running inside this IDE (the core is attached and enabled); without the service, the default.
        public static bool IsIntegratedShellActive(bool returnDefaultValue = true)
        {
            return VaManagedService.TryGet(out var service) ? service.Settings.IsAttachedToVA() && service.Settings.VaEnabled : returnDefaultValue;
        }
    }

    internal static class NativeMethods2
    {
        [DllImport("user32.dll")]
        public static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);
    }
}

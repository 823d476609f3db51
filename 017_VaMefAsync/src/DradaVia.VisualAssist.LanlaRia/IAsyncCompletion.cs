/*
 * Declares interfaces that tie a completion service to a WPF text view and describe exports by
 * name, content types and order. A proxy completion set extends IVsCompletionSet and is set up
 * through one Init call.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.LanlaRia
{
    public interface IAsyncCompletionService
    {
        /// <summary>
        /// Takes the specific WPF view and a service provider, so one service can be attached to
        /// each view separately.
        /// </summary>
        bool Attach(IWpfTextView view, IServiceProvider serviceProvider);
    };

    // imported from Microsoft.VisualStudio.Language.Intellisense.Implementation
    public interface IOrderableContentTypeMetadata : IOrderable
    {
        /// <summary>
        /// A sequence, so one export can apply to several content types; its order comes from the
        /// inherited IOrderable members.
        /// </summary>
        IEnumerable<string> ContentTypes { get; }
    };

    public interface INamedMetadata
    {
        string Name { get; }
        string ExportTypeIdentity { get; } // needed for top item .net document completion
    }

    public interface IVaProxyCompletionSet : IVsCompletionSet
    {
        /// <summary>
        /// Receives the session, the editor CompletionSet passed as baseSet and the tooltip element
        /// providers in one call, and reports the outcome as a bool.
        /// </summary>
        bool Init(IServiceProvider serviceProvider, ICompletionSession completionSession, CompletionSet baseSet, List<IUIElementProvider<Completion, ICompletionSession>> tooltipProviders);
    }
}

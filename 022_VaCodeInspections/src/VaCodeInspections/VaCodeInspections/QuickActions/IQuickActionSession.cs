using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.QuickActions
{
    /// <summary>
    /// A light bulb session.
    /// </summary>
    interface IQuickActionSession : IIntellisenseSession, IPropertyOwner {
        /// <summary>
        /// The initial "text applicable to" span.
        /// </summary>
        ITrackingSpan ApplicableToSpan { get; }

        /// <summary>
        /// Construct (or filter) the content for the session.
        /// </summary>
        /// <returns>An <see cref="IList{T}"/> of <see cref="IQuickAction"/>>.</returns>
        IList<IQuickAction> BuildQuickActionContent();

        /// <summary>
        /// Source of trigger for this session including Mouse click or text buffer changed.
        /// </summary>
        SessionTrigger SessionTrigger { get; }

        event EventHandler ApplicableToSpanChanged;
    };
}

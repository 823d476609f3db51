using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// An importable component that contributes actions to the <see cref="IQuickActionSession"/>.
    ///
    /// An instance of this object provider will be constructed for a text view that contains the source
    /// producer in its set of roles.
    /// </summary>
    interface IQuickActionSource : IDisposable {
        /// <summary>
        /// Augments a light bulb session by querying for Actions to place on the UI.
        /// </summary>
        /// <param name="session">The session that is being augmented.</param>
        /// <param name="applicableToSpan">The text <see cref="ITrackingSpan"/> that the suppression should apply to.</param>
        void QueryAugmentQuickActionSession(
            IQuickActionSession session,
            out ITrackingSpan applicableToSpan);

        /// <summary>
        /// Augments a light bulb session by adding actions.
        /// </summary>
        /// <remarks>
        /// This method will be called quickly after <see cref="QueryAugmentQuickActionSession"/>.
        /// <para>
        /// If <paramref name="quickActionContent"/> needs to be changed, create a new list, copy the content of the
        /// old list, and add the new actions. DO NOT alter the content of the original list.
        /// </para>
        /// </remarks>
        /// <param name="session">The session that is being augmented.</param>
        /// <param name="quickActionContent">The <see cref="IList{T}"/> of actions to be modified.</param>
        void AugmentQuickActionSession(
            IQuickActionSession session,
            IList<IQuickAction> quickActionContent);
    }
}

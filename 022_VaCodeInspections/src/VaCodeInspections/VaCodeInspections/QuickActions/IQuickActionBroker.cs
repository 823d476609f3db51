using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// A broker to manage the set of <see cref="IQuickActionSession"/>
    /// to be applied to a specific <see cref="ITextView"/>.
    /// Allows for pulling and pushing <see cref="IQuickActionSession"/>.
    /// </summary>
    interface IQuickActionBroker
    {
        /// <summary>
        /// Get an <see cref="IQuickActionSession"/> for a particular <see cref="ITextView"/>.
        /// </summary>
        /// <remarks>
        /// If there is no <see cref="IQuickActionSession"/> for the <paramref name="textView"/>, it will construct the
        /// session with the quick actions providers according to
        /// <see cref="IContentTypeMetadata.ContentTypes"/> of their respective
        /// <see cref="IQuickActionSourceProvider"/>.
        /// </remarks>
        /// <param name="textView">The text view where the quick actions would be used.</param>
        /// <param name="triggerPoint">The initial <see cref="ITrackingPoint"/> for the session.</param>
        /// <param name="sessionTrigger">Whether session was before triggered right after text buffer change, or in response to user command.</param>
        /// <returns>
        /// An <see cref="IQuickActionSession"/> object.
        /// If <paramref name="textView"/> is null or does not have associated provider(s),
        /// then this method will return null.
        /// </returns>
        IQuickActionSession RequestQuickActionSession(
            ITextView textView,
            ITrackingPoint triggerPoint,
            SessionTrigger sessionTrigger);

        /// <summary>
        /// Gets the active <see cref="IQuickActionSession"/> associated with the <see cref="ITextView"/>.
        /// </summary>
        /// <param name="textView">The <see cref="ITextView"/> used to find the corresponding <see cref="IQuickActionSession"/>.</param>
        /// <returns>The <see cref="IQuickActionSession"/> for the <paramref name="textView"/>, or null if no such session exists.</returns>
        IQuickActionSession GetCurrentSession(ITextView textView);
    }
}

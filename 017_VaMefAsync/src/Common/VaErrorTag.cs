using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// A custom error class that represents the information we know about source-linked editor
	/// errors from VA. Currently all errors are either spelling or syntax, but this unifies
	/// them so it's possible to add diagnostics in the future.
	/// </summary>
	internal abstract class VaErrorTag : ErrorTag
    {
		/// <summary>
		/// The unique handle/ID of this error as stored by VA. The editor has no requirement that
		/// this be unique, it's only for VA's convenience.
		/// </summary>
		public int MarkerId { get; private set; }

		protected readonly string sourceText;

        internal VaErrorTag(int nMarkerId, string strErrorText, string errorType)
            : base(errorType)
        {
            MarkerId = nMarkerId;

			sourceText = strErrorText;
		}

        internal VaErrorTag(int nMarkerId, string strErrorText, string errorType, object toolTipContent)
			: base(errorType, toolTipContent)
		{
			MarkerId = nMarkerId;

			sourceText = strErrorText;
		}
	}
}

/*
 * Contract for a managed completion service: it reports whether async completion is supported for
 * a content type and set of view roles, is told when the active presenter changes, attaches to a
 * session, and hands out the active completion list. Every bool crosses the boundary as a single
 * byte (U1).
 */
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.MEF
{
    public interface IVaCompletionManagedService
    {
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsAsyncCompletionSupported(
            Microsoft.VisualStudio.Utilities.IContentType contentType,
            Microsoft.VisualStudio.Text.Editor.ITextViewRoleSet roles);

        void ActivePresenterChanged(
            object presenter,
            [MarshalAs(UnmanagedType.U1)] bool isAsync,
            [MarshalAs(UnmanagedType.U1)] bool isVaPresenter);

        void AttachToSession(
            object session);

        IVaCompletionList GetActiveCompletionList();
    }
}

/*
 * Contract for a presenter that attaches to a single Intellisense session of type TSession, can
 * detach from it and must be disposed.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense;

namespace TelvoVan.VaCodeInspections.QuickActions
{
    internal interface IMultiSessionIntellisensePresenter<TSession>
        : IDisposable where TSession : IIntellisenseSession {
        bool IsAttachedToSession { get; }
        void AttachToSession(TSession session);
        void DetachFromSession();
    }
}

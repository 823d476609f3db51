/*
 * Contract for a popup that exposes a native handle and can report or shift its rectangle relative
 * to a WPF text view.
 */
using System;
using System.Windows;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections.QuickActions {
    internal interface IPopup {
        IntPtr Handle { get; }

        bool GetRelativeRect(IWpfTextView textView, out Rect rect);

        bool Offset(IWpfTextView textView, double x, double y);
    }
}

/*
 * Carries one completion-state change for a native text view: the item index, display text and
 * state, plus an editor view resolved on demand. The state drives the derived flags, and
 * SelectedIndex exposes the index only while some selection applies. The editor view is looked up
 * through a MEF adapter service on first request and cached for later calls.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

namespace DradaVia.VisualAssist.Interop
{
    public class CompletionChangedEventArgs : EventArgs
    {
        private int _index;
        private CompletionState _state;
        private string _text;
        private IVsTextView _textViewAdapter;
        private ITextView _textView;
        private bool _failed;

        public CompletionChangedEventArgs(IVsTextView textView, int index, CompletionState state, string text)
        {
            _index = index;
            _state = state;
            _text = text;
            _textViewAdapter = textView;
            _textView = null;
            _failed = false;
        }

        public IVsTextView TextViewAdapter
        {
            get { return _textViewAdapter; }
        }

        public ITextView GetTextView()
        {
            if (_textView is object)
                return _textView;

            // If the adapter service cannot be obtained, _textView is still null here, so null is
            // returned and the lookup is tried again on the next call.
            if (Services.TryGetMEFService(out IVsEditorAdaptersFactoryService editorAdapter))
            {
                var view = editorAdapter.GetWpfTextView(_textViewAdapter);
                _textView = view;
                GC.KeepAlive(this);
                return view;
            }
            GC.KeepAlive(this);
            return _textView;
        }

        public bool IsForTextView(ITextView view)
        {
            return GetTextView() == view;
        }

        public bool Failed { get => _failed; set => _failed = value; }

        public string DisplayText { get { return _text; } }

        public bool IsClosed { get { return _state == CompletionState.Closed; } }

        public bool IsStart { get { return _state == CompletionState.Started; } }

        /// <summary>
        /// Started counts as a soft selection, so a session that has just opened reports its index.
        /// </summary>
        public bool IsSoftSelected { get { return _state == CompletionState.ItemAutoSelected || (_state == CompletionState.Started); } }

        public bool IsUserSelected { get { return _state == CompletionState.ItemUserSelected; } }

        public bool IsSelection { get { return IsSoftSelected || IsUserSelected; } }

        /// <summary>
        /// With index 3, the states None and Closed give -1, while Started, ItemAutoSelected and
        /// ItemUserSelected give 3.
        /// </summary>
        public int SelectedIndex { get { return IsSelection ? _index : -1; } }

        public CompletionState State { get { return _state; } }
    }
}

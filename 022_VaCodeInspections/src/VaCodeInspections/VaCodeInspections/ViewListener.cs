/*
 * Tracks each editor text view, pairs it with a buffer-level listener and keeps a static record of
 * the view that last got focus. The constructor hooks the view's close and focus events, registers
 * the instance in a shared static list and in the view's property bag, then treats the view as
 * focused at once. Focus sets ActiveTextView, which raises ActiveViewChanged only when the view
 * really changes. Closing the view undoes the constructor's steps and clears the active view if it
 * was this one. FindInstance maps a buffer listener back to its view listener by scanning the
 * shared list under its lock.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections
{
      internal class ViewListener
      {
            /// <summary>
            /// Shared by all instances and written only through the private setter, so every change
            /// raises ActiveViewChanged.
            /// </summary>
            private static IWpfTextView _activeTextView;
            /// <summary>
            /// Each access in this class locks the list itself.
            /// </summary>
            internal static readonly List<ViewListener> sAllViewListeners = new List<ViewListener>();
            private BufferListener _bufferListener;

            public static event EventHandler ActiveViewChanged;

            public static IWpfTextView ActiveTextView
            {
                  get { return _activeTextView; }
                  private set
                  {
                        // Stops a repeat event when the view that is already active gets focus
                        // again.
                        if (value == _activeTextView)
                              return;

                        _activeTextView = value;
                        // The sender is null because the event is static and has no instance to
                        // pass.
                        if (ActiveViewChanged != null)
                              ActiveViewChanged(null, EventArgs.Empty);
                  }
            }
            public ViewListener(IWpfTextView textView, ViewCreationListener provider)
            {
                  // With a null view or provider the constructor returns early, so the instance is
                  // never registered, subscribed or given a buffer listener.
                  if (textView == null)
                        return;

                  if (provider == null)
                        return;

                  // The result may be null; the checks below and in OnViewClosed allow for that.
                  _bufferListener = BufferListener.AcquireFor(textView.TextBuffer);
                  _textView = textView;
                  _textView.Closed += OnViewClosed;
                  _textView.GotAggregateFocus += OnGotAggregateFocus;
                  _textView.LostAggregateFocus += OnLostAggregateFocus;

                  if(_bufferListener != null)
                        _bufferListener.AddView(this);

                  Provider = provider;

                  lock (sAllViewListeners)
                  {
                        sAllViewListeners.Add(this);
                  }

                  // Keyed by this type so code holding only the view can reach its listener;
                  // OnViewClosed removes the entry again.
                  textView.Properties.AddProperty(typeof(ViewListener), this);

                  // Calling the focus handler directly makes a newly created view the active one
                  // without waiting for a real focus event.
                  OnGotAggregateFocus(_textView, EventArgs.Empty);
            }

            public ViewCreationListener Provider { get; private set; }

            /// <summary>
            /// Reverses the constructor: releases the buffer listener, clears the active view if it
            /// is this one, removes the property entry, unhooks all three handlers and drops the
            /// instance from the shared list.
            /// </summary>
            void OnViewClosed(object sender, EventArgs e)
            {
                  if (_bufferListener != null)
                  {
                        _bufferListener._views.Remove(this);
                        _bufferListener.Dispose();
                        _bufferListener = null;
                  }

                  if (_textView != null)
                  {
                        // Clearing through the setter raises ActiveViewChanged, so subscribers
                        // stop using the closed view.
                        if (ActiveTextView == _textView)
                              ActiveTextView = null;

                        _textView.Properties.RemoveProperty(typeof(ViewListener));
                        _textView.Closed -= OnViewClosed;
                        _textView.GotAggregateFocus -= OnGotAggregateFocus;
                        _textView.LostAggregateFocus -= OnLostAggregateFocus;

                        lock (sAllViewListeners)
                        {
                              sAllViewListeners.Remove(this);
                        }

                        _textView = null;
                  }

                  Provider = null;
            }

            void OnLostAggregateFocus(object sender, EventArgs e)
            {
            }

            void OnGotAggregateFocus(object sender, EventArgs e)
            {
                  // Runs for the constructor call as well as for real focus events, and
                  // _bufferListener may be null here.
                  BufferListener.Activate(_bufferListener);
                  ActiveTextView = _textView;
            }


            /// <summary>
            /// Returns the first registered listener whose buffer listener equals blistener, or
            /// null when blistener is null or nothing matches.
            /// </summary>
            public static ViewListener FindInstance(BufferListener blistener)
            {
                  if (blistener == null)
                        return null;
                  lock (sAllViewListeners)
                  {
                        foreach (var v in sAllViewListeners)
                        {
                              if (v._bufferListener == blistener)
                                    return v;
                        }
                  }
                  return null;
            }

            /// <summary>
            /// Holds the view until OnViewClosed sets it back to null.
            /// </summary>
            public IWpfTextView _textView { get; private set; }
      }
}

/*
 * Event data for one completion exchange on a text view adapter, carrying the exchange kind, an
 * index, text and a result slot. Handlers classify the exchange with the Is properties, then
 * record an outcome with SetResult or SetException, both of which set Handled. The raiser reads
 * the outcome back with TryGetResult or GetException. The WPF text view is resolved lazily from
 * the adapter and cached. The creation time is stamped so ElapsedSinceCreated can report the
 * exchange's age.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace DradaVia.VisualAssist.Interop
{
	public class CompletionInfoExchangeEventArgs : EventArgs
	{

		int _index;
		/// <summary>
		/// Holds either the handler's value or, when _failed is true, the Exception given to
		/// SetException; GetException relies on that pairing for its cast.
		/// </summary>
		object _result;
		CompletionExchange _exchange;
		string _text;
		IVsTextView _textViewAdapter;
		ITextView _textView;
		long _createdTime;
		bool _failed;
		bool _handled;

		public CompletionInfoExchangeEventArgs(IVsTextView textView, int index, CompletionExchange state, string text)
		{
			_index = index;
			_exchange = state;
			_text = text;
			_textViewAdapter = textView;
			_textView = null;
			// Raw Stopwatch ticks, not TimeSpan ticks; ElapsedSinceCreated converts them.
			_createdTime = Stopwatch.GetTimestamp();
			_failed = false;
		}

		public IVsTextView TextViewAdapter
		{
			get { return _textViewAdapter; }
		}

		public ITextView GetTextView()
		{
			// The view is cached after the first successful lookup. If the MEF service cannot be
			// obtained, the cache stays null and a later call tries again.
			if (_textView != null)
			{
				return _textView;
			}
			if (Services.TryGetMEFService(out Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdaptersFactory))
			{
				ITextView view = editorAdaptersFactory.GetWpfTextView(_textViewAdapter);
				_textView = view;
				GC.KeepAlive(this);
				return view;
			}
			GC.KeepAlive(this);
			return _textView;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsForTextView(ITextView view)
		{
			// Compares by reference, so a view that cannot be resolved matches only a null
			// argument.
			return GetTextView() == view;
		}

		public TimeSpan ElapsedSinceCreated
		{
			get
			{
				TimeSpan result;
				long createdTime = _createdTime;
				// Multiplies before dividing to keep sub-tick precision. For example, with a
				// Frequency of 10,000,000 and a difference of 5,000,000, the result is 5,000,000 ×
				// 10,000,000 / 10,000,000 = 5,000,000 TimeSpan ticks, which is half a second.
				long elapsedTicks = (Stopwatch.GetTimestamp() - createdTime) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
				result = new TimeSpan(elapsedTicks);
				GC.KeepAlive(this);
				return result;
			}
		}

		public bool Handled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _handled; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { _handled = value; }
		}

		public bool Failed
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _failed; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { _failed = value; }
		}

		public string Text { get { return _text; } }

		/// <summary>
		/// Relies on the enum's numeric order: values at or above Started are requests, and values
		/// strictly between None and Started are notifications. None is neither.
		/// </summary>
		public bool IsRequest
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange >= CompletionExchange.Started; }
		}

		public bool IsNotification
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				CompletionExchange state = _exchange;
				return state > CompletionExchange.None && state < CompletionExchange.Started;
			}
		}

		public bool IsClosed
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.Closed; }
		}

		public bool IsFindIndex
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.FirstRequest; }
		}

		public bool IsCompletionTrigger
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.TriggerCompletion; }
		}

		public bool IsProposalChangeRequest
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.ChangeProposal; }
		}

		public bool IsProposalDismissRequest
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.DismissProposal; }
		}

		public bool IsSignatureHelpDismissRequest
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.DismissSignatureHelp; }
		}

		public bool IsStart
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.Started; }
		}

		public bool IsSoftSelected
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.ItemSoftSelected; }
		}

		public bool IsHardSelected
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _exchange == CompletionExchange.ItemHardSelected; }
		}

		public bool IsSelection
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return IsSoftSelected || IsHardSelected; }
		}

		public int Index { get { return _index; } }
		public CompletionExchange Exchange { get { return _exchange; } }

		/// <summary>
		/// Clears Failed so that it overrides an earlier SetException. The value's type is checked
		/// only when it is read back.
		/// </summary>
		public void SetResult<TResult>(TResult result)
		{
			_result = result;
			_handled = true;
			_failed = false;
		}

		public void SetException(Exception exception)
		{
			_result = exception;
			_handled = true;
			_failed = true;
		}

		public Exception GetException()
		{
			if (_failed)
			{
				return (Exception)_result;
			}
			return null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool TryGetResult<TResult>(out TResult value)
		{
			// A stored null yields default and true. The method returns false when the exchange is
			// unhandled, has failed, or holds a value that cannot be cast to TResult, such as a
			// boxed int read as long.
			if (!_failed && _handled)
			{
				try
				{
					object result = _result;
					if (result != null)
					{
						value = (TResult)result;
					}
					else
					{
						value = default;
					}
					return true;
				}
				catch (InvalidCastException)
				{
				}
			}
			value = default;
			return false;
		}
	}
}

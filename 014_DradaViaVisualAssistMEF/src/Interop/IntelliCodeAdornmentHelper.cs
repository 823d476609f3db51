using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.Interop
{
	internal class IntelliCodeAdornmentHelper
	{
		// Keep track of the previous view/element/text to avoid hitting the cache again continuously in case we return null the first time
		private UIElement viewElem;
		private static int lastBufferVersion;
		private int bufferVersion;
		private static int lastCaretPos;
		private int caretPos;
		private static WeakReference lastViewElem;

		private StringBuilder stringBuilder;
		private Vector dpiScale;
		private static object lastText;

		private Point lastPoint;

		private Rect rect;

		public IntelliCodeAdornmentHelper(IWpfTextView textView)
		{
			this.viewElem = textView.VisualElement;
			// Set a default scale so that we won't be scaled unless we can correctly look it up.
			this.dpiScale = new Vector(1.0, 1.0);

			this.stringBuilder = new StringBuilder();
			this.lastPoint.X = Double.NaN;
			this.lastPoint.Y = Double.NaN;

			// Get the editor info
			bufferVersion = textView.TextSnapshot.Version.VersionNumber;
			caretPos = textView.Caret.Position.BufferPosition.Position;

			// This is the rect for the current line
			ITextViewLine lineObj = textView.Caret.ContainingTextViewLine;
			rect.Size = new Size(lineObj.Right - textView.Caret.Left, lineObj.Height);
			rect.Location = new Point(textView.Caret.Left, lineObj.Top);

			IVaDpiHelper dpiHelper;
			if (VaExportProvider.TryGetService(out dpiHelper))
			{
				this.dpiScale = dpiHelper.GetDpiScale(this.viewElem);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasCachedText()
		{
			if (viewElem != null && lastViewElem != null && viewElem.Equals(lastViewElem.Target) && lastCaretPos == caretPos && lastBufferVersion == bufferVersion)
			{
				return true;
			}

			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetCachedText(ref object adornmentText)
		{
			adornmentText = lastText;
			return (adornmentText != null);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool TryGetText(DependencyObject depObj, ref object adornmentText)
		{
			try
			{
				// How we deal with this is different depending on whether we find an adornment layer or not. If we do have one, we can count on it to have the proper visible elements already set.
				IAdornmentLayer adornLayer = depObj as IAdornmentLayer;
				if (adornLayer != null && adornLayer.Opacity > 0.0)
				{
					foreach (var elem in adornLayer.Elements)
					{
						// Only consider visible adornments whose midpoint lies in the caret line's rectangle
						if (HasMidpointInRect(elem.Adornment) && elem.Adornment.Visibility == Visibility.Visible)
						{
							this.stringBuilder.Clear();
							lastPoint.X = Double.NaN;
							lastPoint.Y = Double.NaN;
							GetObjectText(elem.Adornment);
							if (this.stringBuilder.Length > 0)
							{
								adornmentText = this.stringBuilder.ToString();

								// Remember quick access to the last adornment text shown.
								lastViewElem = new WeakReference(this.viewElem);
								lastCaretPos = caretPos;
								lastBufferVersion = bufferVersion;
								lastText = adornmentText;

								return (adornmentText != null);
							}
							// else we didn't find what we are hoping for even though we found text
							// Keep looking as this element isn't actually text we want to process and the straight text may be in the children.
						}
					}

					adornmentText = null;

					// Remember quick access to the last adornment text shown.
					lastViewElem = new WeakReference(this.viewElem);
					lastCaretPos = caretPos;
					lastBufferVersion = bufferVersion;
					lastText = adornmentText;
					return (adornmentText != null);
				}
				else
				{
					// Keep walking visual children
					int count = VisualTreeHelper.GetChildrenCount(depObj);
					if (count > 0)
					{
						for (int i = 0; i < count; i++)
						{
							DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
							if (TryGetText(child, ref adornmentText))
							{
								// Remember quick access to the last adornment text shown.
								lastViewElem = new WeakReference(this.viewElem);
								lastCaretPos = caretPos;
								lastBufferVersion = bufferVersion;
								lastText = adornmentText;
								return (adornmentText != null);
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}

			adornmentText = null;

			// Remember quick access to the last adornment text shown.
			lastViewElem = new WeakReference(this.viewElem);
			lastCaretPos = caretPos;
			lastBufferVersion = bufferVersion;
			lastText = adornmentText;
			return (adornmentText != null);
		}

		private Size MeasureString(TextBlock textBlock, string text)
		{
			// Convert from Device Independent Pixels to Physical Pixels for High DPI resolution
			var formattedText = new FormattedText(
				text,
				CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight,
				new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
				textBlock.FontSize,
				Brushes.Black, new NumberSubstitution(), this.dpiScale.Y);

			double textHeight = formattedText.Height;
			double textWidth = formattedText.WidthIncludingTrailingWhitespace;

			Size result = new Size(textWidth, textHeight);
			GC.KeepAlive(this);
			return result;
		}

		private void GetObjectText(DependencyObject depObj)
		{
			if (depObj != null)
			{
				try
				{
					// We are after text, which should be in a textblock.
					//   Once we have text, we MUST NOT keep recursing for additional text.
					TextBlock textBlock = depObj as TextBlock;
					if (textBlock != null)
					{
						var startPoint = new Point(0, 0);
						var startInView = textBlock.TranslatePoint(startPoint, this.viewElem);
						Size measureSize = new Size();
						
						var endPoint = new Point(textBlock.ActualWidth, textBlock.ActualHeight);
						var endInView = textBlock.TranslatePoint(endPoint, this.viewElem);
						if (stringBuilder.Length > 0 && !double.IsNaN(lastPoint.X) && !double.IsNaN(lastPoint.Y))
						{
							measureSize = MeasureString(textBlock, new String(' ', 100));

							// First account for instances where we've jumped a few spaces using forward arrow
							measureSize.Width = measureSize.Width / 100;
							if (startInView.X > lastPoint.X)
							{
								double diff = startInView.X - lastPoint.X;
								int numSpaces = (int)Math.Round(diff / measureSize.Width);
								if (numSpaces > 0)
								{
									string spaces = new String(' ', numSpaces);
									stringBuilder.Append(spaces);
									lastPoint.X = lastPoint.X + (measureSize.Width * numSpaces);
								}
							}
							else
							{
								if (endInView.Y > lastPoint.Y)
								{
									double diff = endInView.Y - lastPoint.Y;
									// We may need to wrap to another line in the TextView between entry points and add a carriage return now.  We calculate the number of lines as the difference between our lastY down to our total height
									int numberLines = (int)Math.Round(diff / measureSize.Height);
									for (int i = 0; i < numberLines; i++)
									{
										stringBuilder.AppendLine();
										lastPoint.Y = lastPoint.Y + measureSize.Height;
									}
								}
							}
						}
						stringBuilder.Append(textBlock.Text);
						this.lastPoint = endInView;
						return;
					}

					// Keep walking visual children
					int count = VisualTreeHelper.GetChildrenCount(depObj);
					if (count > 0)
					{
						for (int i = 0; i < count; i++)
						{
							DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
							GetObjectText(child);
						}
					}
					else // Keep walking logical children
					{
						IEnumerable logicalChildCollection = LogicalTreeHelper.GetChildren(depObj);
						if (logicalChildCollection != null)
						{
							foreach (object logicalChild in logicalChildCollection)
							{
								DependencyObject child = logicalChild as DependencyObject;
								if (child != null)
								{
									GetObjectText(child);
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool HasMidpointInRect(DependencyObject depObj)
		{
			try
			{
				FrameworkElement uiElem = depObj as FrameworkElement;
				if (uiElem != null)
				{
					if (!Double.IsNaN(uiElem.ActualHeight) && !Double.IsNaN(uiElem.ActualWidth))
					{
						Point midPoint = new Point(uiElem.ActualWidth * .5, uiElem.ActualHeight * .5) ;
						Point midpointInView = uiElem.TranslatePoint(midPoint, this.viewElem);

						// we should now check if this point is in our adornment rectangle
						if (midpointInView.X >= this.rect.Left && midpointInView.Y > this.rect.Top && midpointInView.Y < this.rect.Bottom)
						{
							return true;
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return false;
		}

	}
}

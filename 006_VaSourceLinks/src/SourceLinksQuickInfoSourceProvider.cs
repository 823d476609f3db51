using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.SourceLinks
{
  //
  // === Classes ===
  //
  #region CLASSES

  //-------------------------------------

  [Export(typeof(IQuickInfoSourceProvider))]
  [Order(After = "VaQuickInfoProvider")]
  [Name("SourceLinksQuickInfoSourceProvider")]
  [Order(After = "default")]
  [ContentType("any")]
  internal class SourceLinksQuickInfoSourceProvider : IQuickInfoSourceProvider
  {
    #region Quick Info Broker

    IQuickInfoBroker broker;

    internal IQuickInfoBroker GetQuickInfoBroker() { return broker; }
    internal void SetQuickInfoBroker(IQuickInfoBroker value) { broker = value; }

    #endregion

    public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
      IQuickInfoSource src = SourceLinkQuickInfo.GetForBuffer(textBuffer, GetQuickInfoBroker());
      return src;
    }
  }

  //-------------------------------------

  internal class QuickInfoContainer : ContentControl
  {
    ContentControl qiContent = null;
    Stopwatch watch = null;
    ITrackingSpan span = null;

    public QuickInfoContainer(object content, object content_header, ITrackingSpan span_, bool isSourceLinkTip)
    {
      Initialize(content, content_header, span_, isSourceLinkTip);
    }

    internal class NativeMethods2
    {
      [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
      internal static extern bool GetWindowRect(IntPtr hWnd, out NativeRect Rect);
      [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
      internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

      //---
      internal struct NativeRect
      {
        public int Left;        // x position of upper-left corner
        public int Top;         // y position of upper-left corner
        public int Right;       // x position of lower-right corner
        public int Bottom;      // y position of lower-right corner
      }
    }

    private void LinkTip_Loaded(object sender, RoutedEventArgs e)
    {
      // The common and certainly smelly way to access the Popup is to get the visual parents of the popup, since this QI is being
      // set by something which wraps it in a popup.  If the common way to get the popup starts to fail then a different way
      // would be to set a tag of guid when making the popup and searching up the visual tree to find that tag.

      var m = PresentationSource.FromVisual(this) as HwndSource;
      if (m != null && !m.IsDisposed)
        if (m.RootVisual is FrameworkElement fe)
          if (fe.Parent is Popup popup)
            popup.Dispatcher.BeginInvoke(new Action(ensureVisible), DispatcherPriority.Normal);

      ///////
      void ensureVisible()
      {
        if (NativeMethods2.GetWindowRect(m.Handle, out NativeMethods2.NativeRect rect))
        {
          var p = System.Windows.Forms.Control.MousePosition;
          // check if mouse intersects, thus obscuring the popup
          if (p.Y >= rect.Top && p.Y <= rect.Bottom && p.X >= rect.Left && p.X <= rect.Right)
          {
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;

            var s = System.Windows.Forms.Screen.FromPoint(p);
            int needR = 5;
            // check if need to reposition
            if (p.X + needR + w <= s.WorkingArea.Right)    // fits right of the mouse
            {
              rect.Left = p.X + needR;
              rect.Right = rect.Left + w;
            }
            else if (s.WorkingArea.Right <= rect.Right || p.X <= rect.Right && p.X > rect.Right - w)                   // line up with right side of screen or obscured
            {
              rect.Right = p.X - needR;
              rect.Left = rect.Right - w;
            }

            NativeMethods2.MoveWindow(m.Handle, rect.Left, rect.Top, w, h, true);
          }
        }
      }
    }

    public void Initialize(object content, object content_header, ITrackingSpan span_, bool isSourceLinkTip)
    {
      if (isSourceLinkTip)
        Loaded += LinkTip_Loaded;
      else
        Loaded -= LinkTip_Loaded;

      var grd = new Grid() { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
      grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
      grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

      if (content_header != null)
      {
        var uie = content_header as UIElement;
        if(uie == null)
        {
          uie = new Label { Content = content_header, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Padding = new Thickness(0), };
          uie.SetValue(MarginProperty, uie.GetValue(PaddingProperty)); // Copy padding to margin
        }
        Grid.SetRow(uie, 0);
        grd.Children.Add(uie);
      }
      qiContent = new ContentControl { };
      qiContent.Content = content;
      Grid.SetRow(qiContent, 1);
      grd.Children.Add(qiContent);
      Content = grd;

      SetTrackingSpan(span_);
      if (watch == null)
        watch = new Stopwatch();
      watch.Restart();
    }

    /// <summary>
    /// Check if the link tip is younger than the given number of milliseconds.
    /// </summary>
    /// <param name="Milliseconds"></param>
    /// <returns></returns>
    public bool IsWithinTimeWindow(long Milliseconds = 5000)
    {
      return watch.ElapsedMilliseconds < Milliseconds;
    }

    public ITrackingSpan GetTrackingSpan() { return span; }
    private void SetTrackingSpan(ITrackingSpan value) { span = value; }

    /// <summary>
    /// Test if the two spans contain text at the same line, start column and end column
    /// </summary>
    /// <param name="span2"></param>
    /// <param name="snapshot"></param>
    /// <returns></returns>
    public bool IsSameSpan(ITrackingSpan span2, ITextSnapshot snapshot)
    {
      SnapshotSpan oldSpan = GetTrackingSpan().GetSpan(snapshot);

      SnapshotSpan newSpan = span2.GetSpan(snapshot);
      return oldSpan.Equals(newSpan);
    }

    public static void RemoveExistingContent(IQuickInfoSession session)
    {
      if (session == null)
        return;

      for (int cnt = session.QuickInfoContent.Count - 1; cnt >= 0; cnt--)
      {
        if (session.QuickInfoContent[cnt] is QuickInfoContainer)
          session.QuickInfoContent.RemoveAt(cnt);
      }
    }
  }
  #endregion
}

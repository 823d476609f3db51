/*
 * Shows context help in an embedded web browser: a timer polls the mouse every 50 ms, and when the
 * pointer rests about half a second on a watched control or list view row, the browser navigates
 * to that element's URLHolder URL. Keyboard focus and list selection changes use the same
 * ApplyBind path, with a default page as the fallback. Window activation starts and stops the
 * timer and toggles process-wide navigation sounds. Resizes queue a deferred browser refresh, and
 * documentation links are sent to an external browser. Cleanup detaches what the constructor
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;
using System.Resources;
using mshtml;

namespace VaOptKeyBinds
{
  class HtmlHelp
  {
    /// <summary>
    /// Page last assigned by ApplyBind; WebBrowser_Navigating does nothing while it is null and
    /// returns to it after diverting a link.
    /// </summary>
    private Uri browsed_uri = null;
    /// <summary>
    /// Cursor position recorded at each navigation; TimerTick returns early while the cursor stays
    /// on that exact spot.
    /// </summary>
    private System.Drawing.Point browsed_mouse_pos = new System.Drawing.Point(-1, -1);
    private Uri default_uri = AppSettings.DefaultUri;
    private IInputElement tt_item;
    private TimeSpan tt_item_hover_time;
    private DispatcherTimer tt_timer = new DispatcherTimer();
    private System.Windows.Controls.WebBrowser webBrowser;
    private System.Windows.Controls.ListView lvItems;
    private IEnumerable<IInputElement> ctlList;
    private System.Windows.Window window;
    private WindowInteropHelper wih;
    private COMInterop.WebBrowserHostUIHandler wbhuh;
    private DispatcherOperation wb_async_refresh;
    /// <summary>
    /// True only while this instance is the one that turned navigation sounds off, so re-enabling
    /// never undoes a setting made elsewhere.
    /// </summary>
    private bool disabledNavigationSounds;

    internal HtmlHelp(System.Windows.Window wnd, System.Windows.Controls.WebBrowser wb, System.Windows.Controls.ListView lv, IEnumerable<IInputElement> cl)
    {
      window = wnd;
      webBrowser = wb;
      lvItems = lv;
      ctlList = cl;
      wb_async_refresh = null;
      disabledNavigationSounds = false;

      if (lvItems != null)
      {
        lvItems.SelectionChanged += ListView_SelectionChanged;
        lvItems.GotKeyboardFocus += ListView_GotKeyboardFocus;
        lvItems.LostKeyboardFocus += ListView_LostKeyboardFocus;
      }

      if (ctlList != null)
      {
        foreach (var item in ctlList)
        {
          item.GotKeyboardFocus += Elm_KeyboardFocusChanged;
          item.LostKeyboardFocus += Elm_KeyboardFocusChanged;
        }
      }

      window.SourceInitialized += Window_SourceInitialized;
      window.Deactivated += Window_Deactivated;
      window.Activated += Window_Activated;
      window.SizeChanged += Window_SizeChanged;
      tt_timer.Tick += TimerTick;
      // With the 500 ms threshold in TimerTick, this interval means ten consecutive ticks over one
      // element before hover fires.
      tt_timer.Interval = TimeSpan.FromMilliseconds(50);

      wbhuh = new COMInterop.WebBrowserHostUIHandler(webBrowser);
      wbhuh.ScriptErrorsSuppressed = true;
      wbhuh.IsWebBrowserContextMenuEnabled = true;
      wbhuh.DPIAware = true;
      webBrowser.Navigating += WebBrowser_Navigating;
      webBrowser.ContextMenuOpening += WebBrowser_ContextMenuOpening;
      webBrowser.ContextMenuClosing += WebBrowser_ContextMenuClosing;
      webBrowser.SizeChanged += WebBrowser_SizeChanged;

      // Activated will not fire for a window that is already active, so the handler is called
      // directly.
      if (window.IsActive)
        Window_Activated(window, new EventArgs());
    }

    /// <summary>
    /// Coalesces resizes: a refresh still queued is aborted, or waited on if running, before a new
    /// one is queued at Background priority, behind layout and input work. Null browsers are
    /// ignored, which covers a sender that is not a WebBrowser.
    /// </summary>
    private void OnBrowserSizeChanged(System.Windows.Controls.WebBrowser wb)
    {
      if (wb!=null)
      {
        if (wb_async_refresh!=null)
        {
          // Async operation is either pending or executing...
          try
          {
            if (wb_async_refresh.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
              wb_async_refresh.Abort(); // Abort pending operation
            else if (wb_async_refresh.Status == System.Windows.Threading.DispatcherOperationStatus.Executing)
              wb_async_refresh.Wait(); // wait for op to complete..
          }
          catch { }
          finally { wb_async_refresh = null; }
        }

        // Shedule async refresh...
        wb_async_refresh = wb.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
          try
          {
            if (wb.Document != null)
              wb.Refresh();
          }
          catch
          {}
        }));
      }
    }

    private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
      OnBrowserSizeChanged(webBrowser);
    }

    private void WebBrowser_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
      System.Windows.Controls.WebBrowser wb = sender as System.Windows.Controls.WebBrowser;
      OnBrowserSizeChanged(wb);
    }

    /// <summary>
    /// Scans anchors in document order and opens the first href with the documentation prefix
    /// (case-insensitive) through the shell. Returns false when no HTML document is loaded or
    /// nothing matches.
    /// </summary>
    internal bool ShowF1Help()
    {
      HTMLDocument htmlDocument = webBrowser.Document as HTMLDocument;
      if (htmlDocument != null)
      {
        var all = htmlDocument.getElementsByTagName("a");
        if (all!=null)
        {
          foreach (Object item in all)
          {
            var href = ((IHTMLElement)item).getAttribute("href", 0) as string;
            if ((href!=null)&&(href.StartsWith("http://www.vendorsite.example", StringComparison.InvariantCultureIgnoreCase)))
            {
              // Found first link to the VA Documentation - open link in the system's default browser
              Process.Start(href);
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Null checks make a second call harmless.
    /// </summary>
    internal void Cleanup()
    {
      wb_async_refresh = null;

      if (webBrowser != null)
      {
        webBrowser.Navigating -= WebBrowser_Navigating;
        webBrowser.ContextMenuOpening -= WebBrowser_ContextMenuOpening;
        webBrowser.ContextMenuClosing -= WebBrowser_ContextMenuClosing;
        webBrowser.SizeChanged -= WebBrowser_SizeChanged;
        webBrowser = null;
      }

      DisableNavigationSounds(false);      

      if (tt_timer != null)
      {
        tt_timer.Stop();
        tt_timer.Tick -= TimerTick;
        tt_timer = null;
      }

      if (lvItems != null)
      {
        lvItems.SelectionChanged -= ListView_SelectionChanged;
        lvItems.GotKeyboardFocus -= ListView_GotKeyboardFocus;
        lvItems.LostKeyboardFocus -= ListView_LostKeyboardFocus;
        lvItems = null;
      }

      if (ctlList != null)
      {
        foreach (var item in ctlList)
        {
          item.GotKeyboardFocus -= Elm_KeyboardFocusChanged;
          item.LostKeyboardFocus -= Elm_KeyboardFocusChanged;
        }
        ctlList = null;
      }

      if (window != null)
      {
        window.SourceInitialized -= Window_SourceInitialized;
        window.SizeChanged -= Window_SizeChanged;
        window.Activated -= Window_Activated;
        window.Deactivated -= Window_Deactivated;
        window = null;
      }

      wih = null;
    }

    //Search the registry for the default browser and process name

    internal static string GetDefaultBrowserEXE()
    {
      // Maps the per-user ProgId for http links to an executable name by substring, tested in a
      // fixed order so the first match wins. Returns null when the key or value is absent or
      // nothing matches.
      string result = null;

      using (RegistryKey userChoiceKey =
          Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
      {
        if(userChoiceKey != null)
        {
          object progIdValue = userChoiceKey.GetValue("Progid");
          if(progIdValue != null)
          {
            if (progIdValue.ToString().ToLower().Contains("chrome"))
              result = "chrome.exe";
            else if (progIdValue.ToString().ToLower().Contains("firefox"))
              result = "firefox.exe";
            else if (progIdValue.ToString().ToLower().Contains("safari"))
              result = "safari.exe";
            else if (progIdValue.ToString().ToLower().Contains("opera"))
              result = "opera.exe";
            else if (progIdValue.ToString().ToLower().StartsWith("ie."))
              result = "iexplore.exe";
          }
        }
      }
      return result;
    }

    //Gets the URL and opens browser

    internal static void OpenInDefaultBrowser(string url)
    {
      // A null name lets the shell association open the URL. A Win32Exception triggers one retry
      // with iexplore.exe, and every other failure, including that retry's, is swallowed, so
      // callers never see an exception.
      try
      {
        // Find the registry entry
        string subString = GetDefaultBrowserEXE();

        // Open the browser
        if (subString == null)
          Process.Start(url);
        else
          Process.Start(subString, url);
      }
      catch (System.ComponentModel.Win32Exception) // Direct OS calls not alllowed, start iexplore.exe which spawns the default browser.
      {
        try
        {
          Process.Start("iexplore.exe", url);
        }
        catch
        {
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// The e.Uri != browsed_uri test lets the restoring Navigate call below pass through without
    /// being diverted again.
    /// </summary>
    private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
    {
      System.Windows.Controls.WebBrowser wb = sender as System.Windows.Controls.WebBrowser;

      // If user clicks on the link to the web site - open the URL in the default browser
      if ((browsed_uri != null)&&(e.Uri != browsed_uri)&&(e.Uri.AbsoluteUri.StartsWith("https://docs.vendorsite.example", StringComparison.InvariantCultureIgnoreCase)))
      {
        // Open the page in the default browser and restore the prevous page at the same time
        OpenInDefaultBrowser(e.Uri.AbsoluteUri);
        e.Cancel = true;
        wb.Navigate(browsed_uri.AbsoluteUri);
      }
    }

    /// <summary>
    /// Navigates only while the window is active (or before SourceInitialized creates wih), no WPF
    /// or Win32 mouse capture is held, and the timer runs, so an open context menu or an inactive
    /// window blocks it. A null bind or URL selects the default page.
    /// </summary>
    private void ApplyBind(URLHolder bind)
    {
      if ((wih == null) || NativeMethods.IsActiveWindow(wih.Handle))
      {
        if (!NativeMethods.IsMouseCaptured)
        {
          if (tt_timer.IsEnabled)
          {
            Uri new_uri = ((bind != null) && (bind.URL != null)) ? bind.URL : default_uri;
            bool fail = false;

            try
            {
              if (webBrowser.Source!=new_uri)
              {
                browsed_mouse_pos = System.Windows.Forms.Control.MousePosition;
                webBrowser.Source = new_uri;
              }
            }
            catch (Exception)
            {
              fail = true;
            }
            finally
            {
              // browsed_uri is updated even when Source was already equal, but not when the
              // assignment throws.
              if(!fail)
                browsed_uri = new_uri;
            }
          }
        }
      }
    }

    /// <summary>
    /// Checks Content first, which for a generated ListViewItem is its data item, then Tag. Returns
    /// null when neither is a URLHolder, including for a null element.
    /// </summary>
    private URLHolder GetURLHolder(IInputElement cc)
    {
      URLHolder result = null;

      if (cc is ContentControl)
      {
        result = (cc as ContentControl).Content as URLHolder;
      }

      if (result == null && cc is FrameworkElement)
      {
        result = (cc as FrameworkElement).Tag as URLHolder;
      }

      return result;
    }

    /// <summary>
    /// With nothing hovered and the pointer outside the browser, the pane reverts to what focus or
    /// list selection dictates.
    /// </summary>
    private void OnItemHover(IInputElement item)
    {
      if ((item != null) && item.IsMouseOver)
      {
        URLHolder bind = GetURLHolder(item);
        ApplyBind(bind);
      }
      else if (!NativeMethods.IsMouseOverNativeWindow(webBrowser.Handle))
        ApplySelectedAndFocusedItems(null);
    }

    /// <summary>
    /// true consults only the focused element, false only the list selection, and null tries focus
    /// first, then the list. Every path makes exactly one ApplyBind call, with null as the
    /// fallback.
    /// </summary>
    private void ApplySelectedAndFocusedItems(bool? focus)
    {
      if (!focus.HasValue || focus.Value)
      {
        URLHolder bind = GetURLHolder(Keyboard.FocusedElement);
        if (bind != null)
        {
          ApplyBind(bind);
          return;
        }
      }
      if (!focus.HasValue || !focus.Value)
      {
        if ((lvItems != null) && (lvItems.IsKeyboardFocused || lvItems.IsKeyboardFocusWithin))
        {
          if (lvItems.SelectedItems.Count==1)
            ApplyBind(lvItems.SelectedItem as URLHolder);
          else
            ApplyBind(null);
          return;
        }
      }
      ApplyBind(null);
    }

    /// <summary>
    /// The list view is checked first; only when the pointer is outside it are the other controls
    /// tested in order. ContainerFromIndex yields null for rows without a generated container,
    /// which are skipped.
    /// </summary>
    private IInputElement GetItemUnderMouse()
    {
      if ((lvItems == null) || !lvItems.IsMouseOver)
      {
        if (ctlList != null)
        {
          foreach (IInputElement cc in ctlList)
          {
            if (cc.IsMouseOver)
            {
              return cc;
            }
          }
        }
        return null;
      }
      else
      {
        System.Windows.Controls.ListViewItem lvi = null;
        for (int i = 0; i < lvItems.Items.Count; i++)
        {
          lvi = lvItems.ItemContainerGenerator.ContainerFromIndex(i) as System.Windows.Controls.ListViewItem;
          if ((lvi != null) && lvi.IsMouseOver)
          {
            break;
          }
        }
        return lvi;
      }
    }

    /// <summary>
    /// A new element under the pointer restarts the count at zero; the same element adds 50 ms per
    /// tick. Example: the first tick over a row stores it with 0 ms, the next ten reach 500 ms, and
    /// hover fires then and on every later tick. Over the browser, tt_item is reset each tick, so
    /// the count there never passes 50 ms while no watched element is found under the pointer.
    /// </summary>
    private void TimerTick(object sender, EventArgs e)
    {
      DispatcherTimer timer = sender as DispatcherTimer;
      if (timer != null)
      {
        // Has mouse moved ?
        if (browsed_mouse_pos == System.Windows.Forms.Control.MousePosition)
        {
          return;
        }

        if (NativeMethods.IsMouseOverNativeWindow(webBrowser.Handle))
        {
          tt_item = null;
          tt_item_hover_time = TimeSpan.FromTicks(0);
        }

        IInputElement current = GetItemUnderMouse();
        if (current == tt_item)
        {
          tt_item_hover_time += timer.Interval;
          if (tt_item_hover_time.TotalMilliseconds >= 500)
          {
            OnItemHover(tt_item);
          }
        }
        else
        {
          tt_item = current;
          tt_item_hover_time = TimeSpan.FromTicks(0);
        }
      }
    }

    /// <summary>
    /// COM failures are swallowed and leave the flag as it was.
    /// </summary>
    private void DisableNavigationSounds(bool disable)
    {
      try
      {
        if (disable)
        {
          // Try to disable sounds
          if (!COMInterop.InternetFeatures.NavigationSoundsDisabledInProcess)
          {
            COMInterop.InternetFeatures.NavigationSoundsDisabledInProcess = true;
            disabledNavigationSounds = true;
          }
        }
        else
        {
          // Try to enable navigation sounds
          if (disabledNavigationSounds)
          {
            COMInterop.InternetFeatures.NavigationSoundsDisabledInProcess = false;
            disabledNavigationSounds = false;
          }
        }
      }
      catch
      {

      }
    }

    private void Window_Activated(object sender, EventArgs e)
    {
      DisableNavigationSounds(true);
      tt_timer.Start();
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
      DisableNavigationSounds(false);
      tt_timer.Stop();
    }

    private void WebBrowser_ContextMenuClosing(object sender, ContextMenuEventArgs e)
    {
      tt_timer.Start();
    }

    /// <summary>
    /// A stopped timer also blocks ApplyBind while the menu is open.
    /// </summary>
    private void WebBrowser_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      tt_timer.Stop();
    }

    /// <summary>
    /// Before this point the window has no handle, so ApplyBind skips the active-window check;
    /// afterwards the check applies.
    /// </summary>
    private void Window_SourceInitialized(object sender, EventArgs e)
    {
      wih = new WindowInteropHelper(window);

      tt_timer.Start();
      ApplyBind(null);
    }

    private void ListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      ApplySelectedAndFocusedItems(false);
    }

    private void ListView_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Acts only when focus leaves the list and its rows entirely; moves between rows bubble up
      // here with IsKeyboardFocusWithin still true.
      if ((!lvItems.IsKeyboardFocusWithin) && (e.NewFocus != null))
        ApplySelectedAndFocusedItems(null);
    }

    private void ListView_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      ApplySelectedAndFocusedItems(false);
    }

    private void Elm_KeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Gaining and losing focus both re-read Keyboard.FocusedElement.
      ApplySelectedAndFocusedItems(true);
    }
  }
}

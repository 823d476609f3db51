using System;

namespace VaOptKeyBinds
{
  // An item HtmlHelp can show a help page for.
  internal class URLHolder : System.Windows.DependencyObject
  {
    public Uri URL
    {
      get { return (Uri)GetValue(URLProperty); }
      set { SetValue(URLProperty, value); }
    }

    public static readonly System.Windows.DependencyProperty  URLProperty =
      System.Windows.DependencyProperty.Register("URL",
                                                  typeof(Uri),
                                                  typeof(URLHolder));
  }
}

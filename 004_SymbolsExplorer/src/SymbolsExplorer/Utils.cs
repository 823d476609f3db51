/*
 * General helpers for the explorer UI: walking up the element tree, keeping a rectangle inside
 * bounds, wrapping a WPF window handle for WinForms, enumerating files lazily, checking enums and
 * timing code. The methods are independent of each other except that EnumerateFiles uses
 * PathAddBackslash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
  public static class Utils
  {
    /// <summary>
    /// Starts at the parent, so the element itself is never returned even if it is a T. Returns
    /// null when no ancestor matches.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
      for (current = ToolUtilities.GetParent(current, true, true); current != null; 
        current = ToolUtilities.GetParent(current, true, true))
      {
        T obj = current as T;
        if ((object) obj != null)
          return obj;
      }
      return default (T);
    }

    /// <summary>
    /// Right and bottom overflow are corrected first, then left and top. A rectangle larger than
    /// the bounds therefore ends up aligned to the left and top edges. Example: x = 90, width 20 in
    /// bounds 0..100 has Right 110 and is shifted by -10 to x = 80.
    /// </summary>
    public static System.Drawing.Rectangle FitInto(this System.Drawing.Rectangle rect, System.Drawing.Rectangle bounds)
    {
      if (rect.Right > bounds.Right)
        rect.Offset(bounds.Right - rect.Right, 0);
      if (rect.Bottom > bounds.Bottom)
        rect.Offset(0, bounds.Bottom - rect.Bottom);
      if (rect.Left < bounds.Left)
        rect.Offset(bounds.Left - rect.Left, 0);
      if (rect.Top < bounds.Top)
        rect.Offset(0, bounds.Top - rect.Top);
      return rect;
    }

    public static System.Windows.Forms.IWin32Window GetIWin32Window(this Visual visual)
    {
      // The visual must be shown in an HwndSource, or the cast yields null and reading Handle
      // throws.
      return new Utils.OldWindow((PresentationSource.FromVisual(visual) as HwndSource).Handle);
    }

    public static IEnumerable<string> EnumerateFiles(string path, string[] extensions, SearchOption option)
    {
      // The list works as a breadth-first queue: subdirectories are appended while it is walked by
      // index, so each directory is visited once, level by level.
      List<string> list = new List<string>() { PathAddBackslash(path ) };
      for (int i = 0; i < list.Count; i++)
      {
        List<string> stringList = new List<string>();
        try
        {
          // Results are lazy. Each directory's matches are collected and then yielded, and a
          // directory that can't be read is skipped silently.
          foreach (string file in Directory.EnumerateFiles(list[i]))
          {
            foreach (string extension in extensions)
            {
              try
              {
                // Comparison ignores case and includes the dot, so extensions must be given as
                // ".pdb" rather than "pdb".
                if (string.Compare(Path.GetExtension(file), extension, true) == 0)
                {
                  stringList.Add(file);
                  break;
                }
              }
              catch (Exception )
              {
              }
            }
          }
        }
        catch (Exception )
        {
        }
        foreach (string str in stringList)
          yield return str;
        if (option == SearchOption.AllDirectories)
        {
          try
          {
            foreach (string directory in Directory.EnumerateDirectories(list[i]))
              list.Add(Utils.PathAddBackslash(directory));
          }
          catch (Exception )
          {
          }
         
        }

      }
    }

    public static string PathAddBackslash(string path)
    {
      // An empty path becomes "\\", and a path already ending in either slash is returned as is.
      if (path.Length > 0)
      {
        char ch = path[path.Length - 1];
        if (ch == '\\' || ch == '/')
          return path;
      }
      return path + "\\";
    }

    public static bool IsEnumDefined<E>(object value)
    {
      return Enum.IsDefined(typeof (E), value);
    }

    public static E ConvertEnum<E>(object value, E @default)
    {
      // Falls back to the default for any value that is not a defined member of E, including
      // unnamed flag combinations.
      if (!Utils.IsEnumDefined<E>(value))
        return @default;
      return (E) value;
    }

    private class OldWindow : System.Windows.Forms.IWin32Window
    {
      private readonly IntPtr _handle;

      public OldWindow(IntPtr handle)
      {
        this._handle = handle;
      }

      IntPtr System.Windows.Forms.IWin32Window.Handle
      {
        get
        {
          return this._handle;
        }
      }
    }

    /// <summary>
    /// Holds a label and a running stopwatch. Restart stops the current stopwatch and starts a new
    /// one under a new label, and Dispose does the same with an empty label.
    /// </summary>
    public sealed class MeasureTime : IDisposable
    {
      private Stopwatch _measure = Stopwatch.StartNew();
      private string _label;

      public MeasureTime(string label)
      {
        this._label = label;
      }

      public void Restart(string newlabel = "")
      {
        this._measure.Stop();
        this._label = newlabel;
        this._measure = Stopwatch.StartNew();
      }

      public void Dispose()
      {
        this.Restart("");
      }
    }
  }
}

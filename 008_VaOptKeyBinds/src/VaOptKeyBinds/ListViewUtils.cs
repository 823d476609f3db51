using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Linq;
using VaWPFTheming;

namespace VaOptKeyBinds
{
  class ListViewUtils
  {
    private static void RecalculateColumnsToFit(ListView lv, GridViewColumn[] fixedColumns)
    {
      GridViewColumnCollection clms = ((GridView)(lv.View)).Columns;
      if (clms != null)
      {
        // Calculate:
        ScrollViewer sv = VaWPFTheming.WindowHelp.GetChildOfType<ScrollViewer>(lv);
        double vs = ((sv.ViewportWidth == 0) ? 0 : (sv.ActualWidth - sv.ViewportWidth));
        double all_var = 0.0;
        double all_fix = 0.0;
        foreach (GridViewColumn item in clms)
        {
          if (fixedColumns != null && fixedColumns.Contains(item))
            all_fix += item.ActualWidth;
          else
            all_var += item.ActualWidth;
        }

        double avail = lv.ActualWidth - all_fix - vs;

        double[] new_widths = new double[clms.Count];
        // Calculate desired widths:
        for (int i = 0; i < clms.Count; i++)
        {
          GridViewColumn vc = clms[i];
          if (!fixedColumns.Contains(vc))
          {
            // If variable column, then adjust it's width proportionally.
            double nw = (vc.ActualWidth / all_var) * avail;
            if (nw < 0)
              return;
            new_widths[i] = nw;
          }
          else
            new_widths[i] = vc.ActualWidth;
        }
        for (int i = 0; i < new_widths.Length; i++)
        {
          clms[i].Width = new_widths[i];
        }
      }
    }

    public class AutoSizeColumns
    {
      private Size prev_size;
      private bool resizing;
      private GridViewColumn[] fixedColumns;
      private ListView lv;
      private DispatcherOperation pendingOp;

      public AutoSizeColumns(ListView lv, params object[] fixedClms)
      {
        this.lv = lv;

        // Convert fixed column objects (which can be index, name, or column reference) into an array of GridViewColumns.
        List<GridViewColumn> fc = new List<GridViewColumn>();
        GridViewColumnCollection clms = ((GridView)(lv.View))?.Columns;
        foreach (var zz in fixedClms)
        {
          if (zz is string)
          {
            string name = zz as string; // Name of column
            foreach (var column_obj in clms)
            {
              string hs = column_obj.Header?.ToString();
              if ((hs != null) && name.Equals(hs))
              {
                if (!fc.Contains(column_obj))
                  fc.Add(column_obj);
                break;
              }
            }
          }
          else if ((zz is int) && (clms != null))
          {
            int ix = (int)zz; // Index of column.
            if ((ix >= 0) && (ix < clms.Count))
            {
              GridViewColumn column_obj = clms[ix];
              if (!fc.Contains(column_obj))
                fc.Add(column_obj);
            }
          }
          else if ((zz is GridViewColumn) && (clms != null))
          {
            GridViewColumn gvc = zz as GridViewColumn; // Reference to column.
            clms.Contains(gvc);
            if (!fc.Contains(gvc))
              fc.Add(gvc);
          }
          else
            throw new NotSupportedException("Type is not supported!");
        }
        this.fixedColumns = fc.ToArray();

        // Set initial state:
        this.prev_size = new Size(Double.NaN, Double.NaN);
        this.resizing = false;

        // Subscribe for size changed events.
        lv.SizeChanged += new SizeChangedEventHandler(Lv_SizeChanged);

        pendingOp = null;
      }

      public void Cleanup()
      {
        pendingOp?.Abort();
        pendingOp = null;

        if (this.lv != null)
        {
          this.lv.SizeChanged -= Lv_SizeChanged;
          this.lv = null;
        }
      }

      public void Update()
      {
        lock (lv)
        {
          try
          {
            resizing = true; // Avoid reentrancies. Locking should be sufficient, but set the flag as an extra precaution.
            this.prev_size.Height = lv.ActualHeight;
            this.prev_size.Width = lv.ActualWidth;
            RecalculateColumnsToFit(this.lv, this.fixedColumns);
          }
          finally
          {
            resizing = false;
          }
        }
      }

      private void Lv_SizeChanged(object sender, SizeChangedEventArgs e)
      {
        ListView lv = sender as ListView;
        if (lv != null)
        {
          // Reduce the amount of calls to recalculate columns by using size changed just as a trigger for shceduling the operation and discarding the size from the args.
          DispatcherPriority update_prio = (ThemeContext.IDEVersion == 10 ? DispatcherPriority.Background : DispatcherPriority.Normal);
          // Abort any already pending updates ...
          if (pendingOp!=null)
          {
            // This doesn't always work in the UI thread (if it is already waiting to start...), so we do our best using try and catch and waiting for it to abort.
            try
            {
              if (pendingOp.Status == DispatcherOperationStatus.Pending)
                pendingOp.Abort(); // Abort pending operation
              else if (pendingOp.Status == DispatcherOperationStatus.Executing)
                pendingOp.Wait(); // Wait for the operation to complete.
            }
            catch { }
            finally { pendingOp = null; }
          }

          // Schedule new update:
          pendingOp = lv.Dispatcher.BeginInvoke(update_prio, new Action(() =>
          {
            if (!resizing)
            {
              // Update the columns size if we have 1) unhandled resize event, and 2) have entered resize.
              if ((prev_size.Width != lv.ActualWidth) || (prev_size.Height != lv.ActualHeight))
              {
                // Just to be triple sure we avoid entering a lock while already in an resize situation:
                lock (lv)
                {
                  this.resizing = true;
                  prev_size.Height = lv.ActualHeight;
                  prev_size.Width = lv.ActualWidth;
                  try
                  {
                    RecalculateColumnsToFit(this.lv, this.fixedColumns);
                  }
                  finally
                  {
                    this.resizing = false;
                  }
                }
              }
            }
          }));
        }
      }
    }
  }
}

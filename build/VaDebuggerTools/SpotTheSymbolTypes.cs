using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.VaDebuggerTools.SpotTheSymbol.Controls;

namespace DradaVia.VaDebuggerTools.SpotTheSymbol
{
    // One memory row of Spot The Symbol: address (base + offset elements), contents, module, symbol; filled on first use.
    internal class Item
    {
        private Action<Item> fill;
        private readonly ulong base_address;
        private readonly long offset;
        internal bool _x64;
        internal ulong _contents;
        internal string _module = "";
        internal string _symbol = "";
        private bool _bad;

        internal Item(Action<Item> fill, ulong base_address, long offset)
        {
            this.fill = fill;
            this.base_address = base_address;
            this.offset = offset;
        }

        private Item Filled()
        {
            var f = fill;
            fill = null;
            f?.Invoke(this);
            return this;
        }

        public bool bad { get { return Filled()._bad; } set { _bad = value; } }
        public string module => Filled()._module;
        public string symbol => Filled()._symbol;
        public string address_text => (base_address + (ulong)(offset * (Filled()._x64 ? 8 : 4))).ToString(_x64 ? "x16" : "x8");
        public string contents_text => Filled()._bad ? "????????" : _contents.ToString(_x64 ? "x16" : "x8");
        public string dragndrop_text => "0x" + address_text + " 0x" + contents_text + (module != "" ? " " + module : "") + (symbol != "" ? (module != "" ? "!" : " ") + symbol : "");
    }

    // An ObservableCollection whose p() opens a batch: changes made through it are announced once, on Dispose.
    internal class ObservableCollectionEx<T> : ObservableCollection<T>, IDisposable
    {
        private bool batch;

        internal ObservableCollectionEx<T> p()
        {
            batch = true;
            return this;
        }

        public void Dispose()
        {
            batch = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!batch)
                base.OnCollectionChanged(e);
        }
    }

    // Spot The Symbol's saved state: column widths (v), address history (w); address limits f (32-bit) and i (64-bit).
    internal static class SessionState
    {
        internal const ulong f = uint.MaxValue;
        internal const ulong i = ulong.MaxValue;
        internal static Dictionary<string, double> v = new Dictionary<string, double>();
        internal static ObservableCollection<string> w = new ObservableCollection<string>();

        public class Data
        {
            public List<string> columns = new List<string>();
            public List<double> widths = new List<double>();
            public List<string> history = new List<string>();
        }

        private static string file => Path.Combine(VaDebuggerToolsPackage.me.global_config_folder, "stsConfig.vadbg");

        internal static void b(STSControl control)
        {
            (Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger).AdviseDebugEventCallback(control);
            try
            {
                var data = ToolUtilities.DeserializeFromXml<Data>(File.ReadAllText(file, Encoding.Unicode));
                for (int n = 0; n < data.columns.Count; ++n)
                    v[data.columns[n]] = data.widths[n];
                w.Clear();
                data.history.ForEach(w.Add);
            }
            catch (Exception)
            {
            }
        }

        internal static void c(STSControl control)
        {
            try
            {
                var data = new Data { columns = new List<string>(v.Keys), widths = new List<double>(v.Values), history = new List<string>(w) };
                ToolUtilities.WriteFileIfChanged(file, ToolUtilities.SerializeToXml(data), Encoding.Unicode);
            }
            catch (Exception)
            {
            }
        }
    }

    // Scrolling of the virtualized memory list.
    internal static class ListViewHelpers
    {
        internal static void vd(ListView list, object item)
        {
            list.ScrollIntoView(item);
        }

        internal static void a(ListView list, object item)
        {
            list.ScrollIntoView(item);
        }

        internal static IScrollInfo g(ItemsPresenter presenter)
        {
            return ToolUtilities.FindChild<VirtualizingStackPanel>(presenter, null);
        }
    }
}

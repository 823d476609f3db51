using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.Serialization;
using System.Xml;

namespace DradaVia.VaDebuggerTools
{
    // Dispatcher, visual tree and XML helpers of the debugger tools, written from their callers.
    internal static class ToolUtilities
    {
        internal static void InvokeOnDispatcher(DispatcherObject target, Action action, DispatcherPriority? priority = null)
        {
            target.Dispatcher.BeginInvoke(action, priority ?? DispatcherPriority.Normal);
        }

        internal static void InvokeDelayed(DispatcherObject target, int milliseconds, Action action, DispatcherPriority? priority = null)
        {
            var timer = new DispatcherTimer(priority ?? DispatcherPriority.Normal, target.Dispatcher) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (s, e) => { timer.Stop(); action(); };
            timer.Start();
        }

        // DataContract XML, as Config keeps its own data: callers store dictionaries (column widths) too. Text that does not
        // hold a T (empty, or an older format) gives default(T): Config.RestoreConfig tries two formats in turn.
        internal static string SerializeToXml<T>(T value)
        {
            var writer = new StringBuilder();
            using (var w = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new DataContractSerializer(typeof(T)).WriteObject(w, value);
            return writer.ToString();
        }

        internal static T DeserializeFromXml<T>(string xml)
        {
            try
            {
                using (var r = XmlReader.Create(new StringReader(xml)))
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(r);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        internal static void WriteFileIfChanged(string path, string text, Encoding encoding)
        {
            if (!File.Exists(path) || File.ReadAllText(path, encoding) != text)
                File.WriteAllText(path, text, encoding);
        }

        internal static DependencyObject GetParent(DependencyObject element, bool visual, bool logical)
        {
            DependencyObject parent = null;
            if (visual && (element is Visual || element is System.Windows.Media.Media3D.Visual3D))
                parent = VisualTreeHelper.GetParent(element);
            if (parent == null && logical)
                parent = LogicalTreeHelper.GetParent(element);
            return parent;
        }

        // The first descendant of type T (depth first) that matches the condition, if one is given.
        internal static T FindChildWhere<T>(DependencyObject parent, Func<T, bool> condition) where T : DependencyObject
        {
            if (parent == null)
                return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t && (condition == null || condition(t)))
                    return t;
                var found = FindChildWhere(child, condition);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal static T FindChild<T>(DependencyObject parent, Func<T, bool> condition) where T : DependencyObject
        {
            return FindChildWhere(parent, condition);
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace VAOpsWinNet
{
    public class OptionsDataContext : INotifyPropertyChanged, IOptionsDataContext
    {
        private Dictionary<string, PropertyData> _values;
        private NativeFunctions _funcs;
        private Window _wnd;
        private OptionsControl _opt;

        public OptionsDataContext(NativeFunctions funcs)
        {
            _funcs = funcs;
            _values = new Dictionary<string, PropertyData>();
            ColorDefs.GetCustomColors(this);
            // Load known properties defaults
            var expected = Props.GetAllAsHashSet();
            if (_funcs.TryGetValue("#KEYS", out object obj) && obj is IEnumerable<string> sKeys)
            {
                expected.ExceptWith(sKeys);
                foreach (var name in sKeys)
                {
                    if (_funcs.TryGetValue(name, out object val))
                    {
                        _values[name] = new PropertyData(val);
                    }
                }
            }
            if (expected.Count > 0)
            {
                System.Diagnostics.Debug.Assert(false);
            }
        }

        private void AssertUnknownValues()
        {
            var unknownValues = new HashSet<string>(_values.Keys);
            foreach (var page in PageContext.Instances)
            {
                unknownValues.ExceptWith(page.DefaultConstants);
            }
        }

        internal void Attach(Window wnd, OptionsControl opt)
        {
            _opt = opt;
            _wnd = wnd;
            _wnd.Loaded += Dialog_Loaded;
            _wnd.Closed += Dialog_Closed;
        }

        private void InvokeCommand(string command)
        {
            _funcs.SetValue?.Invoke("#CMD", command);
        }

        internal void ExportVaxSettings()
        {
            InvokeCommand("ExportVaxSettings");
        }

        internal void CopySystemInfo()
        {
            InvokeCommand("CopySystemInfo");
        }

        internal void EditSnippets()
        {
            InvokeCommand("EditSnippets");
        }

        internal void RebuildDatabase()
        {
            InvokeCommand("RebuildDatabase");
        }

        internal void ClearHistoryAndCacheFiles()
        {
            InvokeCommand("ClearHistoryAndCacheFiles");
        }

        internal void CheckForUpdate()
        {
            InvokeCommand("CheckForUpdate");
        }

        internal void EnterLicenseKey()
        {
            InvokeCommand("EnterLicenseKey");
        }

        internal void ExploreHistoryDirectory()
        {
            InvokeCommand("ExploreHistoryDirectory");
        }

        internal void UnloadModel()
        {
            InvokeCommand("UnloadModel");
        }

        internal bool GetHardwareConcurrency(out uint value)
        {
            if (_funcs.TryGetValue("#HardwareConcurrency", out object v))
            {
                value = Utils.ChangeType<uint>(v);
                return true;
            }

            value = 0;
            return false;
        }

        internal bool GetCustomColor(int index, out uint colorRef)
        {
            if (_funcs.TryGetValue("#Color:" + index, out var c))
            {
                colorRef = Utils.ChangeType<uint>(c);
                return true;
            }

            colorRef = 0;
            return false;
        }

        internal void SetCustomColor(int index, uint colorRef)
        {
            _funcs.SetValue("#Color:" + index, colorRef);
        }

        internal bool GetActivePageOverride(ref string pageName)
        {
            if (_funcs.TryGetValue("#ActivePageOverride", out var p))
            {
                pageName = p != null ? p.ToString() : null;
                PageNames.NormalizePageName(ref pageName);
                return !string.IsNullOrEmpty(pageName);
            }
            return false;
        }

        internal Window OptionsDialog => _wnd;

        internal OptionsControl OptionsCtrl => _opt;

        internal void ApplyChanges()
        {
            foreach (var kv in _values)
            {
                if (kv.Value.IsDirty)
                {
                    _funcs.SetValue(kv.Key, kv.Value.NewValueAsOldType);
                }
            }
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            _wnd.Loaded -= Dialog_Loaded;
            WindowInteropHelper wih = new WindowInteropHelper(_wnd);
            _funcs.SetValue?.Invoke("#OptionsHWND", wih.Handle.ToInt64());
        }

        private void Dialog_Closed(object sender, EventArgs e)
        {
            if (sender is Window wnd)
            {
                wnd.Closed -= Dialog_Closed;
                bool result = wnd.DialogResult.GetValueOrDefault();
                if (result)
                {
                    ColorDefs.SetCustomColors(this);
                }
                foreach (var page in PageContext.Instances)
                {
                    page.PageContent?.DialogClosed(result);
                }
                if (result)
                {
                    ApplyChanges();
                }
            }
            _values.Clear();
            _opt = null;
            _wnd = null;
        }

        // IOptionsDataContext implementation
        public bool TryGet(string propertyName, out object value)
        {
            var active = _opt?.ActivePage;
            if (active != null)
            {
                if (active.TryGet(propertyName, out value))
                {
                    return true;
                }
            }

            if (_values.TryGetValue(propertyName, out var pd))
            {
                value = pd.NewValue;
                return true;
            }

            value = null;
            return false;
        }

        public bool IsKnown(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }

        public bool Reset(string propertyName)
        {
            if (_values.TryGetValue(propertyName, out var pd))
            {
                if (pd.ResetToOldValue())
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
                return true;
            }
            return false;
        }

        public bool Set(string propertyName, object value)
        {
            bool changed = true;
            try
            {
                var active = _opt?.ActivePage;
                if (active != null)
                {
                    if (active.Set(propertyName, value))
                    {
                        return true;
                    }
                }

                if (_values.TryGetValue(propertyName, out var pd))
                {
                    changed = pd.SetNewValue(value);
                    return false;
                }

                _values[propertyName] = new PropertyData(value);
            }
            finally
            {
                if (changed)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            return false;
        }

        public bool TryGetType(string name, out Type type)
        {
            if (_values.TryGetValue(name, out var pd))
            {
                type = pd.ValueType;
                return true;
            }
            type = null;
            return false;
        }

        public object this[string propertyName]
        {
            get
            {
                if (TryGet(propertyName, out var value))
                {
                    return value;
                }
                return null;
            }
            set
            {
                Set(propertyName, value);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

/*
 * Wraps one configurable option of a quick-fix checker for a WPF settings view, backed by either a
 * combo box that picks an index or a text box that holds free text. Each option either owns an
 * editor control or, when built as a dummy or after Cleanup, keeps its value only in a private
 * field. Reads, SetDefault, Serialize and Deserialize all check which of these two modes applies.
 * Values round-trip through a JObject with one property: "index" for combo options and "value" for
 * text options.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json.Linq;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    internal abstract class CheckerOption
    {
        public string FriendlyName { get; private set; }

        public string Key { get; private set; }

        public CheckerOption(string key, string friendlyName)
        {
            Key = key;
            FriendlyName = friendlyName;
        }

        /// <summary>
        /// Null for an option built as a dummy or after Cleanup, so callers must check before
        /// placing it in a view.
        /// </summary>
        public abstract UIElement ValueEditor { get; }

        /// <summary>
        /// The chosen index, read from the editor while one exists, otherwise from the stored
        /// fallback.
        /// </summary>
        public abstract int SelectedIndex { get; }

        public abstract void SetDefault();

        public abstract void Cleanup();

        public abstract JObject Serialize();

        public abstract void Deserialize(JObject data);
    }

    internal class ComboBoxCheckerOption : CheckerOption
    {
        private ComboBox _editor;
        private int _defaultIndex;

        /// <summary>
        /// With dummy set, no ComboBox is built and only the default index is kept, so
        /// SelectedIndex reports that default.
        /// </summary>
        public ComboBoxCheckerOption(string key, QuickFixCheckerOptionConfiguration cfg, bool dummy = false)
            : base(key, cfg.FriendlyName)
        {
            if (dummy)
            {
                _defaultIndex = cfg.DefaultIndex;
                return;
            }
            _editor = new ComboBox()
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Items are added in the order of cfg.Values, so editor index i stands for the i-th
            // configured value.
            foreach (var c in cfg.Values)
            {
                _editor.Items.Add(c.FriendlyName);
            }
            _defaultIndex = cfg.DefaultIndex;
            // The first selection comes from cfg.SelectedIndex, while SetDefault later restores
            // cfg.DefaultIndex; the two can differ.
            _editor.SelectedIndex = cfg.SelectedIndex;
        }

        public override int SelectedIndex
        {
            get
            {
                if (_editor == null) return _defaultIndex;
                return _editor.SelectedIndex;
            }
        }

        public override UIElement ValueEditor
        {
            get
            {
                return _editor;
            }
        }

        /// <summary>
        /// Once the editor is dropped, SelectedIndex and Serialize fall back to _defaultIndex, and
        /// Deserialize writes into that field.
        /// </summary>
        public override void Cleanup()
        {
            _editor = null;
        }

        public override void SetDefault()
        {
            if (_editor != null)
            {
                _editor.SelectedIndex = _defaultIndex;
            }
        }

        /// <summary>
        /// Produces, for example, {"index": 2} when the third entry is selected.
        /// </summary>
        public override JObject Serialize()
        {
            return new JObject
            {
                ["index"] = SelectedIndex
            };
        }

        public override void Deserialize(JObject data)
        {
            JToken v;
            // A missing "index" key leaves both the editor and the stored default unchanged.
            if (data.TryGetValue("index", out v))
            {
                if (_editor != null)
                    _editor.SelectedIndex = v.Value<int>();
                else
                    _defaultIndex = v.Value<int>();
            }
        }
    }

    internal class TextCheckerOption : CheckerOption
    {
        private TextBox _editor;
        private string _initialValue;

        public TextCheckerOption(string key, QuickFixCheckerOptionConfiguration cfg, bool dummy = false)
            : base(key, cfg.FriendlyName)
        {
            // Stored before the dummy check so that both modes can serialize a value and reset to
            // it.
            _initialValue = cfg.InitialValue;
            if (dummy) return;

            _editor = new TextBox()
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // The editor starts with cfg.RawValue, while SetDefault puts back cfg.InitialValue.
            _editor.Text = cfg.RawValue;
        }

        public override int SelectedIndex
        {
            // Text options have no list to pick from, so the index is always 0.
            get
            {
                return 0;
            }
        }

        public override UIElement ValueEditor
        {
            get
            {
                return _editor;
            }
        }

        public override void Cleanup()
        {
            _editor = null;
        }

        public override void SetDefault()
        {
            if (_editor != null)
            {
                _editor.Text = _initialValue;
            }
        }

        /// <summary>
        /// Surrounding whitespace is trimmed, so "  abc " is stored as "abc"; without an editor the
        /// stored initial value is used instead.
        /// </summary>
        public override JObject Serialize()
        {
            return new JObject
            {
                ["value"] = (_editor != null ? _editor.Text.Trim() : _initialValue.Trim())
            };
        }

        public override void Deserialize(JObject data)
        {
            JToken v;
            if (data.TryGetValue("value", out v))
            {
                if (_editor != null)
                    _editor.Text = v.Value<string>();
                else
                    _initialValue = v.Value<string>();
            }
        }
    }
}

/*
 * Collects link settings through two providers behind the ISettingsProvider interface: one formats
 * each written value as text into a caller's StringBuilder, the other stores values in the
 * registry under a fixed subkey. Callers get a reader or writer from CreateReader or CreateWriter
 * and then call Read or Write. The nested registry reader and writer hold no state of their own
 * and pass each call to the store's ReadSetting and WriteSetting. GetLevel gives each provider a
 * rank: int.MaxValue for the text writer and 2 for the registry store.
 */
using System;
using System.Text;

namespace DradaVia.SourceLinks
{
    // SettingSource fed by a string builder
    internal class SettingsStringWriter : ISettingsProvider<LinkSettings>, ISettingsWriter<LinkSettings>, IDisposable
    {
        /// <summary>
        /// The builder is shared with the caller, who reads the accumulated text from it; this
        /// class only appends.
        /// </summary>
        private StringBuilder m_sb;
        private string m_sep;

        public SettingsStringWriter(StringBuilder sb, string separator = "\r\n")
        {
            m_sb = sb;
            m_sep = separator;
        }
        /// <summary>
        /// Reports the highest possible level.
        /// </summary>
        public int GetLevel() => int.MaxValue;

        public void Dispose()
        {
        }

        public bool Write<T>(LinkSettings setting, T value)
        {
            // The separator goes in whenever the builder already holds text, including text the
            // caller put there before the first Write.
            if (m_sb.Length != 0) m_sb.Append(m_sep);
            // For a setting whose string form is Depth and a value of 5, this appends Depth = '5';
            // after two writes the builder holds both entries joined by the separator.
            m_sb.Append(string.Format("{0} = '{1}'", setting, value));
            return true;
        }

        public ISettingsReader<LinkSettings> CreateReader()
        {
            // This provider is write-only, so callers must handle a null reader.
            return null;
        }

        public ISettingsWriter<LinkSettings> CreateWriter()
        {
            return this;
        }

        public void Reset()
        {
            // Only logs; the builder's contents are kept.
            SourceLinkManager.WriteTestLog("ASTLinkSettingSource 'Remove' called.", false);
            // NA
        }
    }

    internal class SubkeySettingsStore : ISettingsProvider<LinkSettings>
    {
        private string m_subKey;

        public string GetSubkey()
        {
            return m_subKey;
        }

        private void SetSubkey(string value)
        {
            m_subKey = value;
        }

        public SubkeySettingsStore(string subkey)
        {
            SetSubkey(subkey);
        }

        /// <summary>
        /// Ranks below the text writer's int.MaxValue.
        /// </summary>
        public int GetLevel() => 2;

        /// <summary>
        /// Each reader or writer keeps a reference to the store that created it, so every one reads
        /// the subkey current at call time.
        /// </summary>
        private class SettingReader : ISettingsReader<LinkSettings>, IDisposable
        {
            private SubkeySettingsStore m_store;
            public SettingReader(SubkeySettingsStore store)
            {
                m_store = store;
            }
            public void Dispose()
            {
            }
            public T Read<T>(LinkSettings setting, T defaultValue = default(T))
            {
                return m_store.ReadSetting(setting, defaultValue);
            }
        }

        private class SettingWriter : ISettingsWriter<LinkSettings>, IDisposable
        {
            private SubkeySettingsStore m_store;
            public SettingWriter(SubkeySettingsStore store)
            {
                m_store = store;
            }
            public void Dispose()
            {
            }
            public bool Write<T>(LinkSettings setting, T value)
            {
                return m_store.WriteSetting(setting, value);
            }
        }

        public ISettingsReader<LinkSettings> CreateReader()
        {
            return new SettingReader(this);
        }

        public ISettingsWriter<LinkSettings> CreateWriter()
        {
            return new SettingWriter(this);
        }

        public T ReadSetting<T>(LinkSettings setting, T defaultValue = default(T))
        {
            // The value name in the registry is the setting's string form; defaultValue is passed
            // through to the registry read.
            return SourceLinkUtil.ReadRegistryValue(GetSubkey(), setting.ToString(), defaultValue, false);
        }

        public bool WriteSetting<T>(LinkSettings setting, T value)
        {
            return SourceLinkUtil.WriteRegistryValue(GetSubkey(), setting.ToString(), value, false);
        }

        public void Reset()
        {
            // Deletes the whole settings key for this subkey, not individual values.
            SourceLinkUtil.DeleteSettingsKey(GetSubkey(), false);
        }
    }
}

/*
 * Stores each LinkSettings value in the registry under one Subkey, using the enum member's name as
 * the value name. The reader and writer it hands out are thin wrappers that hold only a reference
 * back to this store. Their ReadValue and WriteValue forward to GetValue and SetValue, so they
 * keep no state of their own and Dispose does nothing.
 */
using System;

namespace DradaVia.SourceLinks
{
    internal class RegistrySettingsStore : ISettingsSource<LinkSettings>
    {
        public string Subkey { get; private set; }

        public int Priority => 2;

        public RegistrySettingsStore(string subkey)
        {
            Subkey = subkey;
        }

        public ISettingsReader<LinkSettings> CreateReader()
        {
            return new RegistrySettingsReader(this);
        }

        public ISettingsWriter<LinkSettings> CreateWriter()
        {
            return new RegistrySettingsWriter(this);
        }

        public T GetValue<T>(LinkSettings key, T defaultValue = default(T))
        {
            // key.ToString() gives the enum member's name, so renaming a LinkSettings member
            // changes which registry value is read.
            return LinkUtilities.ReadRegistryValue<T>(Subkey, key.ToString(), defaultValue, false);
        }

        public bool SetValue<T>(LinkSettings key, T value)
        {
            return LinkUtilities.WriteRegistryValue(Subkey, key.ToString(), value, false);
        }

        /// <summary>
        /// Passes the whole Subkey to DeleteSubkeyTree instead of removing one value at a time.
        /// </summary>
        public void Remove()
        {
            LinkUtilities.DeleteSubkeyTree(Subkey, false);
        }
        /// <summary>
        /// Every write forwards to the owning store and returns SetValue's result unchanged.
        /// </summary>
        private class RegistrySettingsWriter : ISettingsWriter<LinkSettings>, IDisposable
        {
            private RegistrySettingsStore _source;

            public RegistrySettingsWriter(RegistrySettingsStore source)
            {
                _source = source;
            }

            public void Dispose()
            {
            }

            public bool WriteValue<T>(LinkSettings key, T value)
            {
                return _source.SetValue(key, value);
            }
        }
        private class RegistrySettingsReader : ISettingsReader<LinkSettings>, IDisposable
        {
            private RegistrySettingsStore _source;

            public RegistrySettingsReader(RegistrySettingsStore source)
            {
                _source = source;
            }

            public void Dispose()
            {
            }

            public T ReadValue<T>(LinkSettings key, T defaultValue = default(T))
            {
                return _source.GetValue(key, defaultValue);
            }
        }
    }
}

/*
 * Maps LinkSettings keys onto SourceLinkModel properties through component-model property
 * descriptors, and uses that map to read and write a model's settings by key. The static
 * constructor fills the map once. GetSetting and SetSetting look keys up in it and convert between
 * enums and ints along the way. SettingsProvider wraps one model so that HwLinkOptions can move
 * settings in or out through the ISettingsProvider contract, which ApplyLinkOptions and
 * ApplyLinkOptionsFlagged set up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VAOpsWinNet.SourceLinks;

namespace DradaVia.SourceLinks
{
    internal static class SourceLinkExtensions
    {
        /// <summary>
        /// Filled only by the static constructor and only read afterwards. A key with no entry,
        /// such as LinkSettings.Id or PluginDateTime, or one whose property name is not found,
        /// makes GetSetting return the caller's default and SetSetting return false.
        /// </summary>
        private static readonly Dictionary<LinkSettings, PropertyDescriptor> PropertyDescriptors =
            new Dictionary<LinkSettings, PropertyDescriptor>();

        static SourceLinkExtensions()
        {
            var props = TypeDescriptor.GetProperties(typeof(SourceLinkModel));
            Add(LinkSettings.Enabled, nameof(SourceLinkModel.Enabled));
            Add(LinkSettings.Name, nameof(SourceLinkModel.Name));
            // Key names differ from property names here: Keywords is stored in Pattern, KeywordSfx
            // in Suffixes and Args in ExeArgs.
            Add(LinkSettings.Keywords, nameof(SourceLinkModel.Pattern));
            Add(LinkSettings.KeywordSfx, nameof(SourceLinkModel.Suffixes));
            Add(LinkSettings.ValueType, nameof(SourceLinkModel.ValueType));
            Add(LinkSettings.UrlExe, nameof(SourceLinkModel.UrlExe));
            Add(LinkSettings.Args, nameof(SourceLinkModel.ExeArgs));
            Add(LinkSettings.Behavior, nameof(SourceLinkModel.Behavior));
            Add(LinkSettings.PluginName, nameof(SourceLinkModel.PluginName));
            Add(LinkSettings.PluginId, nameof(SourceLinkModel.PluginId));
            Add(LinkSettings.PluginRegex, nameof(SourceLinkModel.PluginRegex));
            return;

            void Add(LinkSettings linkSettings, string sourceLinkModelPropertyName)
            {
                var pd = props.Find(sourceLinkModelPropertyName, false);
                if (pd != null)
                {
                    PropertyDescriptors[linkSettings] = pd;
                }
            }
        }

        public class SettingsProvider : ISettingsProvider<LinkSettings>
        {
            private readonly SourceLinkModel _config;
            private int _level;

            public SettingsProvider(SourceLinkModel config, int linkVersion = 0)
            {
                _config = config ?? throw new ArgumentNullException(nameof(config));
                SetLevel(linkVersion);
            }

            public int GetLevel()
            {
                return _level;
            }

            private void SetLevel(int level)
            {
                _level = level;
            }

            /// <summary>
            /// Each call creates a new wrapper over the same model, so a value written through any
            /// writer is seen at once by every reader, and Dispose on both does nothing.
            /// </summary>
            public ISettingsReader<LinkSettings> CreateReader() => new SettingsReader(_config);

            public ISettingsWriter<LinkSettings> CreateWriter() => new SettingsWriter(_config);

            public void Reset() { }

            private class SettingsReader : ISettingsReader<LinkSettings>
            {
                private readonly SourceLinkModel _config;

                public SettingsReader(SourceLinkModel config)
                {
                    _config = config;
                }

                public T Read<T>(LinkSettings key, T defaultValue = default(T))
                {
                    return _config.GetSetting(key, defaultValue);
                }

                public void Dispose() { }
            }

            private class SettingsWriter : ISettingsWriter<LinkSettings>
            {
                private readonly SourceLinkModel _config;

                public SettingsWriter(SourceLinkModel config)
                {
                    _config = config;
                }

                public bool Write<T>(LinkSettings key, T value)
                {
                    return _config.SetSetting(key, value);
                }

                public void Dispose() { }
            }
        }

        /// <summary>
        /// Builds a provider over config and hands it to the HwLinkOptions object, which decides
        /// which keys pass through it. ApplyLinkOptionsFlagged does the same but calls
        /// WriteSettings with false as its second argument.
        /// </summary>
        public static void ApplyLinkOptions(this SourceLinkModel config, HwLinkOptions source)
        {
            var provider = new SettingsProvider(config);
            source.ReadSettings(provider);
        }
        public static void ApplyLinkOptionsFlagged(this SourceLinkModel config, HwLinkOptions destination)
        {
            var provider = new SettingsProvider(config);
            destination.WriteSettings(provider, false);
        }

        public static T GetSetting<T>(this SourceLinkModel config,
            LinkSettings linkSettings,
            T defaultValue = default(T))
        {
            if (PropertyDescriptors.TryGetValue(linkSettings, out var pd)
                && pd != null)
            {
                var value = pd.GetValue(config);
                switch (linkSettings)
                {
                    // PluginId bypasses the descriptor value: a string T gets the stored text, and
                    // a Guid T gets the parsed value, or Guid.Empty rather than the default when
                    // the text is not a Guid, so "abc" read as a Guid yields Guid.Empty.
                    case LinkSettings.PluginId:
                        if (typeof(T) == typeof(string))
                        {
                            return (T)(object)config.PluginId;
                        }

                        Guid guid;
                        if (Guid.TryParse(config.PluginId, out guid))
                        {
                            return (T)(object)guid;
                        }
                        return (T)(object)Guid.Empty;
                }

                // An int property read as an enum is converted by value, so a stored 1 read as
                // HwMouseAction gives CtrlClick, and an int with no matching member still
                // converts. A value that is not a T falls through to defaultValue instead of
                // throwing.
                if (value != null && typeof(T).IsEnum && value is int i)
                {
                    return (T)Enum.ToObject(typeof(T), i);
                }
                else if (value is T t)
                {
                    return t;
                }
            }

            return defaultValue;
        }

        public static bool SetSetting<T>(this SourceLinkModel config,
            LinkSettings linkSettings,
            T value)
        {
            // Every failure, including a null value that reaches ToString or GetType and a value
            // SetValue rejects, lands in the catch, and the method returns false. Read-only or
            // unmapped keys also return false.
            try
            {
                if (PropertyDescriptors.TryGetValue(linkSettings, out var pd)
                    && pd != null
                    && !pd.IsReadOnly)
                {
                    if (linkSettings == LinkSettings.PluginId)
                    {
                        // Stored as text; a Guid becomes its default hyphenated form, which
                        // GetSetting parses back.
                        config.PluginId = value.ToString();
                        return true;
                    }

                    var type = pd.PropertyType;

                    object objectValue = value;
                    // Converts in both directions so callers may pass either form: an int written
                    // to an enum property becomes that member, and an enum written to an int
                    // property, such as HwMouseAction.AltClick, is stored as 2.
                    if (type.IsEnum
                        && value is int)
                    {
                        objectValue = Enum.ToObject(type, value);
                    }
                    else if (type == typeof(int)
                             && value.GetType().IsEnum)
                    {
                        objectValue = Convert.ToInt32(value);
                    }

                    pd.SetValue(config, objectValue);
                    return true;
                }
            }
            catch
            {
                // Ignore.
            }

            return false;
        }
    }
}

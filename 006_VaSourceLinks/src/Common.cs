/*
 * Declares the enum keys that name link and global settings and the mouse actions, plus a small
 * generic contract in which a provider hands out disposable readers and writers that get and set
 * values by key, with Read falling back to a default supplied by the caller.
 */
using System;

namespace DradaVia.SourceLinks
{
    public enum HwMouseAction { DoubleClick, CtrlClick, AltClick }
    internal enum LinkSettings { Enabled, Name, Id, Keywords, KeywordSfx, ValueType, UrlExe, Args, Behavior,
        PluginName, PluginId, PluginRegex, PluginDateTime }
    internal enum Settings { PluginPaths, IncludeDebugPlugins, Enabled, EnableInPlainText, MouseAction, ShowAction,
        RegexTimeout }

    internal interface ISettingsReader<TKey> : IDisposable
    {
        T Read<T>(TKey key, T defaultValue = default(T));
    }

    internal interface ISettingsWriter<TKey> : IDisposable
    {
        bool Write<T>(TKey key, T value);
    }

    internal interface ISettingsProvider<TKey>
    {
        ISettingsWriter<TKey> CreateWriter();
        ISettingsReader<TKey> CreateReader();
        int GetLevel();
        void Reset();
    }

    internal enum ChoiceKind { Choice1, Choice2, Choice3, Choice4, Choice5 }
}

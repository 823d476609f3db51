/*
 * Tracks one live plugin object per link id in a static list guarded by a lock, creating plugins
 * lazily from their factory and disposing them when a link is deleted or its plugin name changes.
 * Constructing an instance adds it to the list and Dispose removes it, so the static lookups see
 * only undisposed instances. Lookups work on a snapshot array from GetInstances, which lets a
 * caller dispose instances while looping. The static helpers wrap calls into factory and plugin
 * code in try/catch and route failures through ReportException, so a faulting plugin is logged
 * rather than propagated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DradaVia.SourceLinks
{
    [DebuggerDisplay("{Name}, Link: {LinkText}")]
    internal class PluginInstance : IDisposable
    {
        /// <summary>
        /// Shared list of live instances; every read and write locks on the list itself.
        /// </summary>
        private static readonly List<PluginInstance> instances = new List<PluginInstance>();

        private IPlugin plugin;

        /// <summary>
        /// The instance is listed as soon as it is built, before any plugin exists; the plugin is
        /// made on the first read of Plugin.
        /// </summary>
        internal PluginInstance(IPluginFactory factory, Guid id)
        {
            Factory = factory;
            Name = PluginName2.FromFactory(factory);
            Id = id;
            IsDisposed = false;
            lock (instances)
            {
                instances.Add(this);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can dispose instances (which removes them from the list)
        /// while looping over the result.
        /// </summary>
        internal static PluginInstance[] GetInstances()
        {
            lock (instances)
            {
                return instances.ToArray();
            }
        }

        internal static void ForEach(Action<PluginInstance> action)
        {
            if (action == null)
                return;

            foreach (PluginInstance instance in GetInstances())
            {
                if (action != null)
                    action(instance);
            }
        }

        /// <summary>
        /// A null predicate disposes every instance in the snapshot.
        /// </summary>
        internal static void DisposeWhere(Predicate<PluginInstance> predicate = null)
        {
            foreach (PluginInstance instance in GetInstances())
            {
                if (predicate == null || predicate(instance))
                    instance.Dispose();
            }
        }

        /// <summary>
        /// Stops at the first instance with a matching id, so at most one instance is disposed per
        /// call.
        /// </summary>
        internal static void DisposeById(Guid id)
        {
            foreach (PluginInstance instance in GetInstances())
            {
                if (instance.Id == id)
                {
                    instance.Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the cached plugin for a link id when its instance was made for an equal name; an
        /// instance under that id with a different name is disposed and replaced. Example:
        /// GetPlugin(L, A) followed by GetPlugin(L, B) disposes A's plugin and leaves one instance
        /// for L, built from B's factory. A null name, an unusable name or an empty id logs an
        /// error and returns null.
        /// </summary>
        internal static IPlugin GetPlugin(Guid id, PluginName2 name)
        {
            if (name == null)
            {
                LinkUtilities.LogError("GetPlugin: PluginName is null");
                return null;
            }

            if (!name.IsUsable)
            {
                LinkUtilities.LogError("GetPlugin: PluginName is invalid");
                return null;
            }

            if (id == Guid.Empty)
            {
                LinkUtilities.LogError("GetPlugin: Empty GUID");
                return null;
            }

            foreach (PluginInstance instance in GetInstances())
            {
                if (instance.Id == id)
                {
                    if (instance.Name.Equals(name))
                        return instance.Plugin;

                    instance.Dispose();
                    break;
                }
            }

            // Reading Factory resolves the name, which can start plugin loading.
            IPluginFactory factory = name.Factory;
            if (factory != null)
                return new PluginInstance(factory, id).Plugin;

            // No error is logged for the Empty name or while options are still loading.
            if (!ReferenceEquals(name, PluginName2.Empty) && !OptionsManager.IsLoading)
                LinkUtilities.LogError("GetPlugin: Factory is null");

            return null;
        }

        /// <summary>
        /// Returns true only if an instance with this id existed and was disposed.
        /// </summary>
        internal static bool DeletePlugin(Guid id)
        {
            if (id == Guid.Empty)
            {
                LinkUtilities.LogError("DeletePlugin: Empty GUID");
                return false;
            }

            foreach (PluginInstance instance in GetInstances())
            {
                if (instance.Id == id)
                {
                    instance.Dispose();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throwing and catching gives the PluginException a stack trace and raises it as a
        /// first-chance exception before it is traced; the exception never leaves this method.
        /// </summary>
        internal static void ReportException(string message, Exception innerException, IPluginFactory factory, IPlugin plugin = null, Guid? linkId = null)
        {
            try
            {
                throw new PluginException(message, innerException, factory, plugin, linkId);
            }
            catch (PluginException ex)
            {
                LinkUtilities.TraceException(ex);
            }
        }

        /// <summary>
        /// Factory.Name is plugin code and may throw; on failure null is returned, and report set
        /// to false suppresses the trace.
        /// </summary>
        internal static string GetFactoryName(IPluginFactory factory, bool report = true)
        {
            try
            {
                return factory != null ? factory.Name : null;
            }
            catch (Exception ex)
            {
                if (report)
                    ReportException("Plugin factory threw an exception in IPluginFactory.Name.", ex, factory);
            }

            return null;
        }

        /// <summary>
        /// Any exception here, including one from the cast to IDisposable, is caught and reported
        /// only when report is true.
        /// </summary>
        internal static void DisposeFactory(IPluginFactory factory, bool report = true)
        {
            try
            {
                if (factory != null)
                    ((IDisposable)factory).Dispose();
            }
            catch (Exception ex)
            {
                if (report)
                    ReportException("Plugin factory threw an exception in IPluginFactory.Dispose.", ex, factory);
            }
        }

        /// <summary>
        /// Returns null when the factory is null or CreatePlugin throws; the reported message
        /// includes the factory name, fetched with the same report setting, and the link id.
        /// </summary>
        internal static IPlugin CreatePluginSafe(IPluginFactory factory, Guid id, bool report = true)
        {
            try
            {
                return factory != null ? factory.CreatePlugin(id) : null;
            }
            catch (Exception ex)
            {
                if (report)
                    ReportException("Plugin factory \"" + GetFactoryName(factory, report) + "\" threw an exception in IPluginFactory.CreatePlugin.", ex, factory, null, id);
            }

            return null;
        }

        public Guid Id { get; private set; }

        public IPluginFactory Factory { get; private set; }

        /// <summary>
        /// Creates the plugin on the first read and caches it; once the instance is disposed this
        /// always returns null. If creation fails, the field stays null and the next read tries
        /// again.
        /// </summary>
        public IPlugin Plugin
        {
            get
            {
                if (IsDisposed)
                    return null;

                if (plugin != null)
                    return plugin;

                return plugin = CreatePluginSafe(Factory, Id, true);
            }
        }

        public bool IsDisposed { get; private set; }

        public PluginName2 Name { get; private set; }

        /// <summary>
        /// Looked up by link id on every read rather than cached.
        /// </summary>
        public HwLinkOptions Options
        {
            get { return OptionsManager.GetLinkOptions(Id); }
        }

        /// <summary>
        /// Used by the debugger display; gives "Invalid" when no options exist for the id.
        /// </summary>
        private string LinkText
        {
            get
            {
                HwLinkOptions options = Options;
                if (options != null)
                    return string.Format("{0}, {1}", options.Name, options.Id);

                return "Invalid";
            }
        }

        /// <summary>
        /// A second call returns at once. The finally block clears the state and removes the
        /// instance from the list even when the plugin's Dispose throws, and resetting Id to empty
        /// stops id lookups from matching it.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;

            try
            {
                ((IDisposable)plugin)?.Dispose();
            }
            catch (Exception ex)
            {
                // Plugin still returns the existing object here, because IsDisposed is false and
                // the field is not yet cleared.
                ReportException("Plugin threw an exception in IPlugin.Dispose.", ex, Factory, Plugin, Id);
            }
            finally
            {
                plugin = null;
                Factory = null;
                Id = Guid.Empty;
                IsDisposed = true;
                lock (instances)
                {
                    instances.Remove(this);
                }
            }
        }
    }
}

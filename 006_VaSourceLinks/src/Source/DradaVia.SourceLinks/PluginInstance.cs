/*
 * Keeps a process-wide registry of live plugin objects, each tied to a link GUID and to the
 * factory that creates its plugin. An instance adds itself to the static list when constructed and
 * removes itself in Dispose. GetPlugin reuses the entry whose Id matches only when its PluginName2
 * is equal too; otherwise it disposes that entry and builds a new one from the name's factory.
 * Calls into factories and plugins go through wrappers that log exceptions instead of letting them
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace DradaVia.SourceLinks
{
  [DebuggerDisplay("{Name}, Link: {LinkText}")]
  internal class PluginInstance : IDisposable
  {
    #region Static

    private static List<PluginInstance> mPluginsInfoList = new List<PluginInstance>();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can dispose entries while looping without
    /// changing the array they iterate.
    /// </summary>
    internal static PluginInstance[] GetAll
    {
      get
      {
        lock (mPluginsInfoList)
          return mPluginsInfoList.ToArray();
      }
    }

    internal static void ForEach(Action<PluginInstance> action)
    {
      if (action == null)
        return;

      PluginInstance[] pluginsInfos = GetAll;

      foreach(var pluginInfo in pluginsInfos)
        if (action != null)
          action(pluginInfo);
    }

    /// <summary>
    /// A null predicate disposes every registered instance; each Dispose removes itself from the
    /// shared list, which is why the loop runs over a snapshot.
    /// </summary>
    internal static void DisposeWhere(Predicate<PluginInstance> predicate = null)
    {
      PluginInstance[] pluginsInfos = GetAll;

      foreach (var pluginInfo in pluginsInfos)
        if (predicate == null || predicate(pluginInfo))
          pluginInfo.Dispose();
    }

    internal static void DisposeById(Guid linkId)
    {
      PluginInstance[] pluginsInfos = GetAll;

      foreach (var pluginInfo in pluginsInfos)
        if (pluginInfo.Id == linkId)
        {
          pluginInfo.Dispose();
          return;
        }
    }

    /// <summary>
    /// Example: an entry with the same Id but a different PluginName2 is disposed, and a new
    /// PluginInstance is built from pluginName.Factory, so a link moved to another plugin type gets
    /// a fresh object.
    /// </summary>
    internal static IPlugin GetPlugin(Guid linkId, PluginName2 pluginName)
    {
      if (pluginName == null)
      {
        SourceLinkUtil.LogError(@"GetPlugin: PluginName is null");
        return null;
      }
      else if (!pluginName.HasFactoryOrName)
      {
        SourceLinkUtil.LogError(@"GetPlugin: PluginName is invalid");
        return null;
      }
      else if (linkId == Guid.Empty)
      {
        SourceLinkUtil.LogError(@"GetPlugin: Empty GUID");
        return null;
      }

      PluginInstance[] pluginsInfos = GetAll;

      // First, try: GUID
      foreach (var pluginInfo in pluginsInfos)
        if (pluginInfo.Id == linkId)
        {
          if (pluginInfo.PluginName.Equals(pluginName))
            return pluginInfo.Instance;
          else
          {
            // break rather than return: control falls through to creating the replacement.
            pluginInfo.Dispose();
            break;
          }
        }

      // Try: Name and create a new one
      IPluginFactory factory = pluginName.Factory;

      if (factory != null)
        return new PluginInstance(factory, linkId).Instance;
      else if ((pluginName != PluginName2.Unspecified) && !SourceLinkManager.IsAstEnabled())
        SourceLinkUtil.LogError(@"GetPlugin: Factory is null");

      return null;
    }

    internal static bool DeletePlugin(Guid linkId)
    {
      if (linkId == Guid.Empty)
      {
        SourceLinkUtil.LogError(@"DeletePlugin: Empty GUID");
        return false;
      }

      PluginInstance[] pluginsInfos = GetAll;

      foreach (var pluginInfo in pluginsInfos)
        if (pluginInfo.Id == linkId)
        {
          pluginInfo.Dispose();
          return true;
        }

      return false;
    }

    internal static void ReportException(string description, Exception exception, IPluginFactory pluginFactory, IPlugin plugin = null, Guid? linkId = null)
    {
      // Throwing and catching at once gives the PluginException a filled-in stack trace before it
      // is logged; nothing escapes this method.
      try { throw new PluginException(description, exception, pluginFactory, plugin, linkId); }
      catch (PluginException ex) { SourceLinkUtil.LogExceptionToDebugOutput(ex); }
    }

    internal static string GetFactoryName(IPluginFactory factory, bool showErrorDialog = true)
    {
      try { return factory?.Name; }
      catch(Exception ex)
      {
        if (showErrorDialog)
          PluginInstance.ReportException(@"Plugin factory threw an exception in IPluginFactory.Name.", ex, factory);
      }

      return null;
    }

    internal static void DisposeFactory(IPluginFactory factory, bool showErrorDialog = true)
    {
      try { factory?.Dispose(); }
      catch (Exception ex)
      {
        if (showErrorDialog)
          PluginInstance.ReportException(@"Plugin factory threw an exception in IPluginFactory.Dispose.", ex, factory);
      }
    }

    /// <summary>
    /// A null factory or a throwing CreatePlugin both give null; the factory name for the message
    /// goes through GetFactoryName, so a failure there is contained too.
    /// </summary>
    internal static IPlugin CreatePluginSafe(IPluginFactory factory, Guid id, bool showErrorDialog = true)
    {
      try { return factory?.CreatePlugin(id); }
      catch(Exception ex)
      {
        if (showErrorDialog)
          PluginInstance.ReportException(@"Plugin factory """ + GetFactoryName(factory, showErrorDialog) + @""" threw an exception in IPluginFactory.CreatePlugin.", ex, factory, null, id);
      }

      return null;
    }
    #endregion

    private IPlugin mPlugin;

    internal PluginInstance(IPluginFactory factory, Guid linkId)
    {
      this.Factory = factory;
      this.PluginName = PluginName2.FromFactory(this.Factory);
      this.Id = linkId;
      this.IsDisposed = false;

      lock (mPluginsInfoList)
        mPluginsInfoList.Add(this);
    }

    public Guid Id { get; private set; }
    public IPluginFactory Factory { get; private set; }
    /// <summary>
    /// Returns null after disposal. If creation returned null, mPlugin stays null and the next read
    /// tries the factory again.
    /// </summary>
    public IPlugin Instance
    {
      get
      {
        if (this.IsDisposed)
          return null;

        if (this.mPlugin != null)
          return this.mPlugin;

        return mPlugin = CreatePluginSafe(this.Factory, this.Id);
      }
    }

    public bool IsDisposed { get; private set; }
    public PluginName2 PluginName { get; private set; }

    public HwLinkOptions LinkOptions { get { return SourceLinkManager.GetLinkOptions(this.Id); } }

    private string LinkText
    {
      get
      {
        var pluginInfo = this.LinkOptions;

        if (pluginInfo != null)
          return string.Format(@"{0}, {1}", pluginInfo?.Name, pluginInfo?.Id);

        return "Invalid";
      }
    }

    #region IDisposable Members
    /// <summary>
    /// Runs once; the finally block clears state and unregisters the instance even when the
    /// plugin's Dispose throws. Only the plugin is disposed; the factory reference is just cleared.
    /// </summary>
    public void Dispose()
    {
      if (!this.IsDisposed)
      {
        try
        {
          this.mPlugin?.Dispose();
        }
        catch (Exception ex)
        {
          PluginInstance.ReportException(@"Plugin threw an exception in IPlugin.Dispose.", ex, this.Factory, this.Instance, this.Id);
        }
        finally
        {
          this.mPlugin = null;
          this.Factory = null;
          this.Id = Guid.Empty;
          this.IsDisposed = true;

          lock (mPluginsInfoList)
            mPluginsInfoList.Remove(this);
        }
      }
    }
    #endregion
  }
}

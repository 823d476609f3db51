/*
 * Two diagnostic tests register throwaway LinkPlugin factories, exercise plugin lookup through
 * PluginInstance or PluginName2, and report each step with LogLine. While each test runs,
 * LinkPlugin's log output is redirected into the test's own log by a disposable scope. Each test
 * ends by calling SourceLinkManager.RegisterPluginHooks, which its log line describes as removing
 * the factories.
 */
using System;
using System.ComponentModel;

namespace DradaVia.SourceLinks
{
  #region PluginInfoDisposing
  [DisplayName("PluginInfo - Disposing")]
  [Category("PluginInfoDisposing")]
  internal class PluginInfoDisposingTest : SourceLinksInvoker.TestBase
  {
    public override void Run()
    {
      using (LinkPlugin.RedirectLog(WriteLog))
      {
        const string errorTemplateString = @"PluginInfo AST {0}";

        this.LogLine("Creating new AST plugin factories.", true);

        for (int i = 1; i <= 3; i++)
          SourceLinkManager.RegisterPluginFactory(new LinkPlugin(string.Format(errorTemplateString, i), PluginFlags.None, LinkPlugin.FactoryKind.Default), Guid.NewGuid());

        // This single id is used for every GetPlugin call below, so all three plugin names share
        // one link id.
        Guid id = HwLinkOptions.NewId();

        this.LogLine("Getting plugins for equal link GUID.", true);
        for (int i = 1; i <= 3; i++)
        {
          var pln = PluginName2.FromName(string.Format(errorTemplateString, i), null);
          PluginInstance.GetPlugin(id, pln);
        }

        this.LogLine("Deleting last item.", true);
        PluginInstance.DeletePlugin(id);

        this.LogLine("Checking for persisted items.", true);
        // Deletion is retried up to three times. A true result means an item with the id was still
        // there and is logged as an error. The first false result logs OK and stops the loop, so
        // if the first retry returns false, one OK line is written.
        for (int i = 0; i < 3; i++)
          if (PluginInstance.DeletePlugin(id))
            this.LogLine("** ERROR, found persisted item with test Id! **", true);
          else
          {
            this.LogLine("OK, persisted item with test Id NOT found.", true);
            break;
          }

        this.LogLine("Removing AST plugin factories.", true);
        SourceLinkManager.RegisterPluginHooks();
      }
    }

    private void WriteLog(string s)
    {
      this.LogLine(s, true);
    }
  }
  #endregion

  #region PluginNameTest
  [Category("PluginNameTest")]
  [DisplayName("PluginName Test")]
  internal class PluginNameTest : SourceLinksInvoker.TestBase
  {
    public override void Run()
    {
      using (LinkPlugin.RedirectLog(WriteLog))
      {
        const string errorTemplateString = @"PluginName AST {0}";

        this.LogLine("Creating new AST plugin factory.", true);
        SourceLinkManager.RegisterPluginFactory(new LinkPlugin("PluginName AST", PluginFlags.None, LinkPlugin.FactoryKind.Default), null);

        this.LogLine("Getting plugin names for different names with equal GUID.", true);
        for (int i = 1; i <= 3; i++)
        {
          this.LogLine(string.Format("Input: Name = {0}, ID = {1}", string.Format(errorTemplateString, i), typeof (LinkPlugin).GUID), true);
          // The three different names are each paired with the same GUID, typeof(LinkPlugin).GUID,
          // and the returned Name and Guid are logged next to the input.
          PluginName2 pln = PluginName2.FromName(string.Format(errorTemplateString, i), typeof(LinkPlugin).GUID);
          this.LogLine(string.Format("Output: Name = {0}, ID = {1}", pln.Name, pln.Guid), true);
        }

        this.LogLine("Removing AST plugin factories.", true);
        SourceLinkManager.RegisterPluginHooks();
      }
    }

    private void WriteLog(string s)
    {
      this.LogLine(s, true);
    }
  }
  #endregion
}

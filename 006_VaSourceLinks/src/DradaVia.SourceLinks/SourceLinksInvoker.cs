/*
 * Receives named test commands through IMethodInvoker.Invoke, each with an object array of
 * arguments, and routes them to private handlers. These handlers change link options, load test
 * plugins, copy or write-protect solution settings folders, dump the options page, or run the
 * TestBase subclasses in this assembly. Handlers report through SourceLinkManager.WriteTestLog or
 * LogTestMessage rather than through return values. The "_AST" folder under the solution's own
 * directory is shared between commands: OverrideXmlSlnPath points the solution override into it,
 * CopyXmlSlnPathToOverridden copies the solution's SourceLinks folders into the overridden
 * directory, and DeleteXmlSlnPath clears read-only flags and then removes the folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VAOpsWinNet;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.SourceLinks
{
  internal class SourceLinksInvoker : IMethodInvoker
  {
    //Singleton
    private static SourceLinksInvoker mInstance;

    /// <summary>
    /// With create true, builds the instance on the first call and returns the same one afterwards.
    /// With false, drops any existing instance and returns null.
    /// </summary>
    internal static SourceLinksInvoker GetInstance(bool create)
    {
      if (create)
      {
        if (mInstance == null)
          mInstance = new SourceLinksInvoker();

      }
      else if (mInstance != null)
      {
        mInstance = null;
      }

      return mInstance;
    }

    #region IMethodInvoker
    /// <summary>
    /// Always returns null. An unknown method name is only logged. Handlers that have no try block
    /// of their own, such as LogLinks, NotifyInvoker and SetInvoker, can pass conversion exceptions
    /// from bad arguments up to the caller.
    /// </summary>
    public object Invoke(string methodName, object[] args)
    {
      switch (methodName)
      {
        case "LogLinks":
          LogLinks(args);
          break;

        case "LogArgs":
          LogArgs(args);
          break;

        case "Notify":
          NotifyInvoker(args);
          break;

        case "Set":
          SetInvoker(args);
          break;

        case "LoadPlugin":
          PluginInvoker(args);
          break;

        case "SetLinkProperty":
          SetLinkInvoker(args);
          break;

        case "UpdatePrefs":
          using (LinkPlugin.fu(false, true))
          {
            SourceLinkManager.ApplyOptions(this, SourceLinkManager.Options);
          }
          break;

        case "LoadEnabledDefault":
          using (LinkPlugin.fu(false, true))
          {
            var model = HwOptions.ASTEnabledDefaultOptions;

            // Every link in the default model has its dirty flag cleared before the model is
            // applied, so those links start out unmodified.
            foreach (var link in model.ValidLinksCopy)
            {
              link.ClearDirty();
            }

            SourceLinkManager.ApplyOptions(this, model);
          }
          break;

        case "OverrideXmlSlnPath":
          OverrideXmlSlnPathInvoker(args);
          // The whole _AST folder is deleted after the override is set, so nothing written there
          // by earlier runs remains.
          DeleteXmlSlnPath();
          break;

        case "CopyXmlSlnPathToOverridden":
          CopyXmlSlnPathInvoker(args);
          break;

        case "LogXmlSlnPath":
          LogXmlSlnPath();
          break;

        case "MakeXmlSlnReadOnly":
          MakeXmlSlnReadOnly(true);
          break;

        case "DeleteXmlSlnPath":
          DeleteXmlSlnPath();
          break;

        case "LogPage":
          LogPageInvoker();
          break;

        case "LogPageLinks":
          LogPageLinksInvoker();
          break;

        case "LogSelectedLink":
          LogSelectedLinkInvoker();
          break;

        case "LogSelectedLinkPluginSettings":
          LogSelectedLinkPluginSettingsInvoker();
          break;

        case "LocalTests":

          LocalTestsInvoker(args);

          break;

        default:
          SourceLinkManager.WriteTestLog(string.Format("Unknown SourceLinksAST invoker method: '{0}'", methodName), true);
          break;
      }

      return null;
    }
    #endregion

    /// <summary>
    /// Only the first CategoryAttribute declared directly on the type is checked (inherit is
    /// false). The comparison uses the invariant culture and ignores case by default, so category
    /// "Smoke" matches the filter "smoke".
    /// </summary>
    private static bool IsUnitTestClass(Type aType, string filter, bool ignoreCase = true)
    {

      object[] attribs = aType.GetCustomAttributes(typeof(CategoryAttribute), false);

      if (attribs == null || attribs.Length == 0)
        return false;


      var att = (attribs[0] as CategoryAttribute);
      if (att == null)
        return false;

      StringComparison sc = ignoreCase
        ? StringComparison.InvariantCultureIgnoreCase
        : StringComparison.InvariantCulture;
      return string.Equals(att.Category, filter, sc);
    }

    /// <summary>
    /// Returns an empty string when the type has no DisplayNameAttribute.
    /// </summary>
    private static string GetUnitTestName(Type aType)
    {

      object[] attribs = aType.GetCustomAttributes(typeof(DisplayNameAttribute), false);

      if (attribs == null || attribs.Length == 0)
        return string.Empty;


      var att = (attribs[0] as DisplayNameAttribute);
      if (att == null)
        return string.Empty;

      return att.DisplayName;
    }

    private static string GetXmlSlnPath()
    {
      // Yields "<own solution directory>\_AST".
      return Path.Combine(SolutionIdentity.Current.GetOwnSolutionDirectory, "_AST");
    }

    /// <summary>
    /// Returns the content of the first registered HwOptionsPage whose content is an HwOptionsCtrl.
    /// When there is none it returns null, and every page-logging handler then does nothing.
    /// </summary>
    private static HwOptionsCtrl GetOptionsCtrl()
    {
      foreach (VaOpsPageBase page in VaOpsPageBase.Pages)
      {
        var optionsPage = page as HwOptionsPage;
        if (optionsPage != null)
        {
          var ctrl = optionsPage.Content as HwOptionsCtrl;
          if (ctrl != null)
            return ctrl;
        }
      }

      return null;
    }

    /// <summary>
    /// Logs the selected link's settings one per line, then its ReadOnly, Scope and Dirty values,
    /// after passing the text through MaskGuids. If the selected item's Tag is not an
    /// HwLinkOptions, nothing is logged.
    /// </summary>
    private static void LogSelectedLinkInvoker()
    {
      HwOptionsCtrl ctrl = GetOptionsCtrl();
      if (ctrl != null)
      {
        ListViewItem item = ctrl.GetSelectedItem();
        if (item != null)
        {
          var link = item.Tag as HwLinkOptions;
          if (link != null)
          {
            var sb = new StringBuilder();
            link.WriteSettings(new SettingsStringWriter(sb, "\r\n"), false);
            sb.AppendLine();
            sb.AppendLine(string.Format("ReadOnly: {0}", link.ReadOnly));
            sb.AppendLine(string.Format("Scope: {0}", link.Scope));
            sb.AppendLine(string.Format("Dirty: {0}", link.IsDirty));
            SourceLinkManager.LogTestMessage(SourceLinkUtil.MaskGuids(sb.ToString()));
          }
        }
        else
        {
          SourceLinkManager.LogTestMessage("No link is selected!");
        }
      }
    }

    private static void LogSelectedLinkPluginSettingsInvoker()
    {
      HwOptionsCtrl ctrl = GetOptionsCtrl();
      if (ctrl != null)
      {
        ListViewItem item = ctrl.GetSelectedItem();
        if (item != null)
        {
          var link = item.Tag as HwLinkOptions;
          if (link != null)
          {
            // A link with no plugin settings file produces no output at all.
            string settingsFile = link.PluginSettingsFile;
            if (!string.IsNullOrEmpty(settingsFile))
            {
              SourceLinkManager.LogTestMessage(
                SourceLinkUtil.MaskGuids(SourceLinkUtil.ToRelativeDisplayPath(settingsFile, 6)));

              if (!File.Exists(settingsFile))
              {
                SourceLinkManager.LogTestMessage("File does not exist.");
                return;
              }

              // The 0xFF mask keeps only the low attribute bits, from ReadOnly to Normal. For
              // example, ReadOnly|Archive|NotContentIndexed (0x2021) is logged as ReadOnly,
              // Archive (0x21).
              FileAttributes attributes = File.GetAttributes(settingsFile) & (FileAttributes)0xFF;
              SourceLinkManager.LogTestMessage(string.Format("Attributes: {0}", attributes));
              LogXmlFile(settingsFile, 0U);
            }
          }
        }
        else
        {
          SourceLinkManager.LogTestMessage("No link is selected!");
        }
      }
    }

    private static void LogPageInvoker()
    {
      HwOptionsCtrl ctrl = GetOptionsCtrl();
      if (ctrl != null)
      {
        var sb = new StringBuilder();
        SourceLinkUtil.AppendControlDump(ctrl, sb, 0U);
        SourceLinkManager.LogTestMessage(sb.ToString());
      }
    }

    private static void LogPageLinksInvoker()
    {
      HwOptionsCtrl ctrl = GetOptionsCtrl();
      if (ctrl != null && ctrl.linksList != null)
      {
        var sb = new StringBuilder();
        SourceLinkUtil.AppendListViewDump(ctrl.linksList, sb, 0U);
        SourceLinkManager.LogTestMessage(sb.ToString());
      }
    }

    /// <summary>
    /// Needs exactly one argument; the value is trimmed, and if it is empty the current override is
    /// left as it was. For example, "case1" sets the override to "&lt;own
    /// dir&gt;\_AST\case1\test.sln" with "&lt;own dir&gt;\_AST\case1" as its directory.
    /// </summary>
    private static void OverrideXmlSlnPathInvoker(object[] args)
    {
      #region Args

      string val = null;
      if (args != null && args.Length == 1)
      {
        val = args[0].ToString().Trim();
      }
      else
      {
        SourceLinkManager.WriteTestLog(
          "Invalid args count for SourceLinksAST:OverrideXmlSlnPath;[path]", true);
        return;
      }

      #endregion

      //Skip on empty path
      if (!string.IsNullOrEmpty(val))
      {

        string newSolutionDir = Path.Combine(GetXmlSlnPath(), val);

        SolutionIdentity.SetOverride(Path.Combine(newSolutionDir, "test.sln"), newSolutionDir);

      }
    }

    #region Log

    /// <summary>
    /// A missing file logs nothing. Otherwise the content has its GUIDs masked, then regex
    /// attributes removed, then is indented by indent tab units.
    /// </summary>
    private static void LogXmlFile(string path, uint indent = 0U)
    {
      if (File.Exists(path))
      {
        SourceLinkManager.LogTestMessage(
          SourceLinkUtil.IndentText(
            SourceLinkUtil.RemoveRegexAttributes(SourceLinkUtil.MaskGuids(File.ReadAllText(path))),
            indent, "\t"));

      }
    }

    /// <summary>
    /// Walks the tree depth first and logs each entry as "name, attributes" at the current indent.
    /// Contents of .xml and .xsld files (extension matched without regard to case) are logged at
    /// the same indent, and subfolders are listed one level deeper.
    /// </summary>
    private static void LogDirectory(DirectoryInfo directory, uint indent = 0U)
    {
      foreach (FileSystemInfo fileSystemInfo in
        directory.EnumerateFileSystemInfos())
      {
        SourceLinkManager.LogTestMessage(
          SourceLinkUtil.IndentText(string.Format("{0}, {1}",
            SourceLinkUtil.MaskGuids(fileSystemInfo.Name), fileSystemInfo.Attributes), indent,
            "\t"));

        if (fileSystemInfo is FileInfo)
        {
          string ext = Path.GetExtension(fileSystemInfo.FullName);
          if (string.Compare(".xsld", ext, true) == 0 ||
              string.Compare(".xml", ext, true) == 0)
            LogXmlFile(fileSystemInfo.FullName, indent);
        }

        var dir = fileSystemInfo as DirectoryInfo;
        if (dir != null)
          LogDirectory(dir, indent + 1U);
      }
    }

    private static void LogXmlSlnPath()
    {
      // If the _AST folder does not exist, EnumerateFileSystemInfos throws
      // DirectoryNotFoundException to the caller.
      LogDirectory(new DirectoryInfo(GetXmlSlnPath()), 0U);
    }
    #endregion

    private static void DeleteXmlSlnPath()
    {
      // Read-only flags are cleared from every file first, because a recursive Delete fails on
      // files that are read-only.
      MakeXmlSlnReadOnly(false);

      string xmlSlnPath = GetXmlSlnPath();
      if (Directory.Exists(xmlSlnPath))
      {
        new DirectoryInfo(xmlSlnPath)
        {
          Attributes = FileAttributes.Normal
        }.Delete(true);
      }
    }

    /// <summary>
    /// Only files receive the flag; MarkReadOnly never changes the attributes of the folders
    /// themselves.
    /// </summary>
    private static void SetReadOnly(string path, bool readOnly)
    {
      var state = default(ReadOnlyState);
      state.IsReadOnly = readOnly;

      MarkReadOnly(path, ref state);
    }

    /// <summary>
    /// Creates the destination folder, copies each file with overwrite on, then recurses into each
    /// subfolder. onCopied receives the destination folder, every copied file and every created
    /// subfolder. Overwriting a destination file that is already read-only makes CopyTo throw
    /// UnauthorizedAccessException.
    /// </summary>
    private static void DoDirectoryCopy(DirectoryInfo sobjSourceInfo,
      DirectoryInfo sobjDestInfo,
      Action<FileSystemInfo> onCopied = null)
    {
      var fsDestDir = System.IO.Directory.CreateDirectory(sobjDestInfo.FullName);
      if (onCopied != null)
        onCopied(fsDestDir);

      foreach (FileInfo file in sobjSourceInfo.GetFiles())
      {
        FileInfo fsDestFile = file.CopyTo(
          Path.Combine(sobjDestInfo.FullName, file.Name), true);

        if (onCopied != null)
          onCopied(fsDestFile);
      }

      foreach (DirectoryInfo subSourceDir in sobjSourceInfo.GetDirectories())
      {
        DirectoryInfo nextDestDir =
          sobjDestInfo.CreateSubdirectory(subSourceDir.Name);

        if (onCopied != null)
          onCopied(nextDestDir);

        DoDirectoryCopy(subSourceDir, nextDestDir, onCopied);
      }
    }

    private static void Copy(string source, string destination,
      Action<FileSystemInfo> onCopied = null)
    {
      DoDirectoryCopy(new DirectoryInfo(source),
        new DirectoryInfo(destination), onCopied);
    }

    /// <summary>
    /// Runs only while a solution override is in place. It copies the .va shared and user
    /// SourceLinks folders from the solution's own directory into the current (overridden) solution
    /// directory; a source folder that does not exist is skipped.
    /// </summary>
    private static void CopyXmlSlnPathInvoker(object[] args)
    {
      if (!SolutionIdentity.HasOverride)
      {
        SourceLinkManager.WriteTestLog("Solution directory is not overridden for AST!", true);
        return;
      }

      #region Args

      //enable/disable write protect after copy is done; default - on
      bool protect = true;
      if (args != null && args.Length == 1)
      {
        // bool.TryParse sets protect to false when parsing fails, so an argument such as "yes"
        // turns protection off. With no arguments, protection stays on.
        bool.TryParse(args[0].ToString(), out protect);
      }

      #endregion

      var newSLnPath = SolutionIdentity.Current.SolutionDirectory;

      var oldSlnPath = SolutionIdentity.Current.GetOwnSolutionDirectory;
      if (Directory.Exists(oldSlnPath))
      {
        string sharedSrc = Path.Combine(oldSlnPath, @".va\shared\SourceLinks");
        if (Directory.Exists(sharedSrc))
        {
          string sharedDst = Path.Combine(newSLnPath, @".va\shared\SourceLinks");

          if (protect)
            Copy(sharedSrc, sharedDst, MakeReadOnly);
          else
            Copy(sharedSrc, sharedDst);
        }

        string userSrc = Path.Combine(oldSlnPath, @".va\user\SourceLinks");
        if (Directory.Exists(userSrc))
        {
          string userDst = Path.Combine(newSLnPath, @".va\user\SourceLinks");

          if (protect)
            Copy(userSrc, userDst, ClearReadOnly);
          else
            Copy(userSrc, userDst);
        }
      }
    }

    private static void MakeXmlSlnReadOnly(bool readOnly)
    {
      string xmlSlnPath = GetXmlSlnPath();
      if (Directory.Exists(xmlSlnPath))
        SetReadOnly(xmlSlnPath, readOnly);
    }

    /// <summary>
    /// Needs exactly one argument; an empty string runs every test. Each class deriving from
    /// TestBase in this assembly is created through its public parameterless constructor and then
    /// run. A test passes when Run returns and fails when it throws, and its log is written whether
    /// it passed or failed.
    /// </summary>
    private void LocalTestsInvoker(object[] args)
    {
      #region Args

      string filter = null;
      if (args != null && args.Length == 1)
      {
        filter = args[0].ToString();
      }
      else
      {
        SourceLinkManager.WriteTestLog("Invalid args count for SourceLinksAST:LocalTests;[Category]", true);
        return;
      }

      #endregion

      if (!string.IsNullOrEmpty(filter))
      {
        SourceLinkManager.WriteTestLog("Tests category: " + filter, true);
      }

      // Despite its name, this is cleared after the first matching test of any outcome, so a blank
      // line separates each later test from the one before it.
      bool isFirstFail = true;


      Type[] types = Assembly.GetExecutingAssembly().GetTypes();

      //For each subclass of TestBase
      foreach (Type type in types)
      {
        // IsSubclassOf is false for TestBase itself, so the abstract base class is never
        // instantiated.
        if (!type.IsSubclassOf(typeof(TestBase)))
          continue;

        //apply category filter
        if (!string.IsNullOrEmpty(filter))
        {
          if (!IsUnitTestClass(type, filter, true))
            continue;
        }

        //write newline for fail
        if (!isFirstFail)
        {
          SourceLinkManager.WriteTestLog("", true);
        }
        else
        {
          isFirstFail = false;
        }

        TestBase test = null;
        try
        {
          test = (TestBase)Activator.CreateInstance(type);
          test.Run();

          SourceLinkManager.WriteTestLog("Test: " + (GetUnitTestName(type) ?? "X") + " - OK", true);
          continue;
        }
        catch (Exception ex)
        {
          SourceLinkManager.WriteTestLog("Test: " + (GetUnitTestName(type) ?? "X") + " - **FAILED**", true);


          if (!string.IsNullOrEmpty(ex.Message))
          {
            SourceLinkManager.WriteTestLog("<Error>", true);
            SourceLinkManager.WriteTestLog(ex.Message, true);


            // Each inner exception's message lines get one more "- " prefix than the level above.
            // An inner exception A holding B logs A's lines with "- " and B's with "- - ". When a
            // constructor throws, Activator wraps the error, so the original message appears at
            // the first "- " level.
            string indent = "- ";
            var sampleException = ex.InnerException;
            while (sampleException != null)
            {
              using (StringReader reader = new StringReader(sampleException.Message))
              {
                string line = reader.ReadLine();
                while (line != null)
                {

                  SourceLinkManager.WriteTestLog(indent + line, true);


                  line = reader.ReadLine();
                }
              }



              sampleException = sampleException.InnerException;
              indent += "- ";
            }

            SourceLinkManager.WriteTestLog("</Error>", true);
          }
        }
        finally
        {
          // If creating the instance failed, test is null and no Log block is written; a test that
          // never logged returns null and is skipped in the same way.
          string testOutput = test != null ? test.GetLog() : null;

          //report log
          if (testOutput != null)
          {
            SourceLinkManager.WriteTestLog("<Log>", true);
            SourceLinkManager.WriteTestLog(testOutput, true);
            SourceLinkManager.WriteTestLog("</Log>", true);

          }
        }
      }
    }

    /// <summary>
    /// Returns the first link whose Name equals name exactly (ordinal, case-sensitive), searching a
    /// copy of all links and skipping null entries; returns null when none matches.
    /// </summary>
    HwLinkOptions FindLink(string name)
    {
      foreach (var link in SourceLinkManager.Options.AllLinksCopy)
      {
        if (link != null && link.Name.Equals(name))
        {
          return link;
        }
      }

      return null;

    }

    /// <summary>
    /// Needs the link name, a LinkSettings member name and a value. An unknown link name does
    /// nothing. Enum.TryParse is case-sensitive and also accepts numeric text, so "3" parses even
    /// when no member has that value. Any exception is logged with its full text.
    /// </summary>
    private void SetLinkInvoker(object[] args)
    {
      try
      {
        if (args == null || args.Length != 3)
        {
          SourceLinkManager.WriteTestLog(
            "Invalid args count for SourceLinksAST:SetLinkProperty;[LinkName];[PropertyName];[Value]", true);
          return;
        }

        string linkName = Convert.ToString(args[0]);

        HwLinkOptions link = FindLink(linkName);
        if (link != null)
        {
          string propertyName = Convert.ToString(args[1]);
          LinkSettings localOption;
          if (!Enum.TryParse(propertyName, out localOption))
          {
            SourceLinkManager.WriteTestLog(string.Format("Unknown Link property name: '{0}'", propertyName), true);
            return;
          }

          link.SetSettingValue(localOption, args[2]);
        }
      }
      catch (Exception ex)
      {
        SourceLinkManager.WriteTestLog("SourceLinksAST:SetLinkProperty failed with exception:", true);
        SourceLinkManager.WriteTestLog(ex.ToString(), true);
      }
    }

    /// <summary>
    /// Steps run in this order: find the link, build the plugin, register its factory, point the
    /// link at the plugin's name, then apply any matching PluginTestCases hook. Hooks can therefore
    /// overwrite the plugin's function or the link's regex after registration.
    /// </summary>
    private void PluginInvoker(object[] args)
    {

      try
      {
        if (args == null || args.Length != 3)
        {
          SourceLinkManager.WriteTestLog(
            "Invalid args count for SourceLinksAST:LoadPlugin;[LinkName];[PluginName];[PluginFlags]", true);
          return;
        }

        string linkName = Convert.ToString(args[0]);
        HwLinkOptions link = null;

        foreach (var item in SourceLinkManager.Options.AllLinksCopy)
        {
          if (item != null && item.Name.Equals(linkName))
          {
            link = item;
            break;
          }
        }

        // An unknown link name or an empty plugin name leaves everything unchanged and logs
        // nothing.
        if (link != null)
        {
          string pluginName = Convert.ToString(args[1]);

          if (!string.IsNullOrEmpty(pluginName))
          {

            // Enum.Parse is case-sensitive and combines comma-separated names, for example "A, B"
            // gives A|B. An unknown name throws, and the catch below logs it.
            PluginFlags flags =
              (PluginFlags)
                Enum.Parse(typeof(PluginFlags), Convert.ToString(args[2]));


            LinkPlugin plugin = null;
            using (LinkPlugin.fu(true, null))
            {
              plugin = new LinkPlugin(pluginName, flags,
                LinkPlugin.FactoryKind.Background);
            }

            using (LinkPlugin.fu(false, null))
            {
              SourceLinkManager.RegisterPluginFactory(plugin, null);
            }

            link.PluginName = PluginName2.FromName(pluginName, null);

            PluginTestCases.ApplyPluginTestCase(pluginName, plugin, link);

            SourceLinkManager.WriteTestLog(
              string.Format("Loaded plugin '{0}' with flags '{1}' to link '{2}'",
                pluginName,
                flags,
                linkName), true
              );
          }
        }
      }
      catch (Exception ex)
      {
        SourceLinkManager.WriteTestLog("SourceLinksAST:LoadPlugin failed with exception:", true);
        SourceLinkManager.WriteTestLog(ex.ToString(), true);
      }
    }

    /// <summary>
    /// Only "Logging" with exactly one value is understood. Convert.ToBoolean accepts "True" or
    /// "False" in any case, but other text such as "1" throws FormatException, which is not caught
    /// here.
    /// </summary>
    private void NotifyInvoker(object[] args)
    {
      if (args != null && args.Length >= 1)
      {
        string options = Convert.ToString(args[0]);
        switch (options)
        {
          case "Logging":
            if (args.Length == 2)
            {
              SourceLinkManager.SetTestLogging(
                Convert.ToBoolean(args[1]));
            }
            else
            {
              SourceLinkManager.WriteTestLog(
                "Invalid args count for SourceLinksAST:Notify;Logging;[True/False]", true);
            }
            break;

          default:
            SourceLinkManager.WriteTestLog(string.Format(
              "Unknown SourceLinksAST invoker notification: '{0}'", options), true);
            break;
        }
      }
      else
        SourceLinkManager.WriteTestLog(
          "Invalid args count for SourceLinksAST:Notify;[Name];[Opt. Value1];...;[Opt. ValueN]", true);
    }

    /// <summary>
    /// Needs a property name and at least one value. A bad EnableInPlainText value throws to the
    /// caller, while a bad MouseAction value logs only the exception message and keeps the previous
    /// action.
    /// </summary>
    private void SetInvoker(object[] args)
    {
      if (args != null && args.Length >= 2)
      {
        string options = Convert.ToString(args[0]);
        switch (options)
        {
          case "EnableInPlainText":
            if (args.Length == 2)
            {
              SourceLinkManager.Options.EnableInPlainText = Convert.ToBoolean(args[1]);
            }
            else
            {
              SourceLinkManager.WriteTestLog(
                "Invalid args count for SourceLinksAST:Set;EnableInPlainText;[True/False]", true);
            }
            break;

          case "MouseAction":
            if (args.Length == 2)
            {
              try
              {
                SourceLinkManager.Options.MouseAction =
                  (HwMouseAction)
                    Enum.Parse(typeof(HwMouseAction), Convert.ToString(args[1]));

              }
              catch (Exception ex)
              {
                SourceLinkManager.WriteTestLog(ex.Message, true);
              }

            }
            else
            {
              SourceLinkManager.WriteTestLog(
                "Invalid args count for SourceLinksAST:Set;MouseAction;[DoubleClick/CtrlClick/AltClick]", true);
            }
            break;

          default:
            SourceLinkManager.WriteTestLog(
              string.Format("Unknown SourceLinksAST invoker property: '{0}'",
                options), true);
            break;
        }
      }
      else
        SourceLinkManager.WriteTestLog(
          "Invalid args count for SourceLinksAST:Set;[Name];[Value1];...;[ValueN]", true);
    }

    /// <summary>
    /// Logs each argument on its own line; Convert.ToString turns a null element into an empty
    /// line.
    /// </summary>
    private void LogArgs(object[] args)
    {
      foreach (object arg in args)
      {
        SourceLinkManager.WriteTestLog(Convert.ToString(arg), true);
      }
    }

    private void LogLinks(object[] args)
    {
      SourceLinkTagger tagger = SourceLinkTagger.GetCurrent();
      if (tagger != null)
      {
        int firstLine = Convert.ToInt32(args[0]);
        int lastLine = Convert.ToInt32(args[1]);

        tagger.ProcessAllTags(tagSpans =>
        {
          try
          {
            if (tagSpans == null) return;
            foreach (var tagSpan in tagSpans)
            {
              MarkerContext context = tagSpan.Tag.GetMarkerContext();
              if (context != null && context.Line >= firstLine && context.Line < lastLine)
              {
                SourceLinkManager.WriteTestLog(LinkPlugin.f(context.ToString()), true);
              }
            }
          }
          finally
          {
            // Runs after every callback pass, even if writing the log throws.
            tagger.ProcessAllTags(null);
          }
        });
      }
    }

    /// <summary>
    /// Recurses through every subfolder and passes each file to ApplyReadOnly with the same state.
    /// </summary>
    private static void MarkReadOnly(string path, ref ReadOnlyState state)
    {
      foreach (string file in Directory.GetFiles(path))
        ApplyReadOnly(file, ref state);
      foreach (string directory in Directory.GetDirectories(path))
        MarkReadOnly(directory, ref state);
    }

    /// <summary>
    /// Sets or clears only the ReadOnly bit and keeps the others. For example, Archive (0x20)
    /// becomes 0x21 when setting and stays 0x20 when clearing.
    /// </summary>
    private static void ApplyReadOnly(string path, ref ReadOnlyState state)
    {

      if (state.IsReadOnly)
        File.SetAttributes(path,
          File.GetAttributes(path) | FileAttributes.ReadOnly);
      else
        File.SetAttributes(path,
          File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Used as a copy callback; folders are skipped and only files gain the ReadOnly flag.
    /// </summary>
    internal static void MakeReadOnly(FileSystemInfo info)
    {

      //dont do it for folders
      if (info.Attributes.HasFlag(FileAttributes.Directory))
        return;

      if (!info.Attributes.HasFlag(FileAttributes.ReadOnly))
        info.Attributes |= FileAttributes.ReadOnly;
    }

    /// <summary>
    /// Counterpart of MakeReadOnly: removes ReadOnly from files only and leaves folders unchanged.
    /// </summary>
    internal static void ClearReadOnly(FileSystemInfo info)
    {

      //dont do it for folders
      if (info.Attributes.HasFlag(FileAttributes.Directory))
        return;

      if (info.Attributes.HasFlag(FileAttributes.ReadOnly))
        info.Attributes &= ~FileAttributes.ReadOnly;
    }

    /// <summary>
    /// Base for tests found by LocalTestsInvoker. A subclass needs a public parameterless
    /// constructor, and it fails by throwing from Run. Text written through LogLine or LogText is
    /// reported after the test ends.
    /// </summary>
    internal abstract class TestBase
    {
      private StringBuilder log;

      public abstract void Run();

      /// <summary>
      /// With onlyWhenLogging true (the default), text is recorded only while test logging is on.
      /// Each entry after the first starts on a new line, and null or empty text is stored as
      /// "[Null]" or "[Empty]". For example, LogLine("a") followed by LogLine(null) gives "a", a
      /// newline, then "[Null]".
      /// </summary>
      protected void LogLine(string text, bool onlyWhenLogging = true)
      {
        if (!onlyWhenLogging || SourceLinkManager.IsTestLogging())
        {
          if (log == null)
            log = new StringBuilder();

          if (log.Length > 0)
            log.AppendLine();

          if (text == null)
          {
            log.Append("[Null]");
            return;
          }

          if (text.Length == 0)
          {
            log.Append("[Empty]");
            return;
          }

          log.Append(text);
        }
      }

      /// <summary>
      /// Works like LogLine but adds no line break, so consecutive calls join on one line.
      /// </summary>
      protected void LogText(string text, bool onlyWhenLogging = true)
      {
        if (!onlyWhenLogging || SourceLinkManager.IsTestLogging())
        {
          if (log == null)
            log = new StringBuilder();

          if (text == null)
          {
            log.Append("[Null]");
            return;
          }

          if (text.Length == 0)
          {
            log.Append("[Empty]");
            return;
          }

          log.Append(text);
        }
      }

      /// <summary>
      /// Drops the buffer, so GetLog returns null until something is logged again.
      /// </summary>
      protected void ClearLog()
      {
        if (log != null)
          log = null;
      }

      public virtual string GetLog()
      {
        return log != null ? log.ToString() : null;
      }

      protected static bool IsLogging()
      {
        return SourceLinkManager.IsTestLogging();
      }
    }

    /// <summary>
    /// Carries the target ReadOnly value by reference through the recursive MarkReadOnly walk.
    /// </summary>
    private struct ReadOnlyState
    {
      public bool IsReadOnly;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections
{
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Editor;
  using VaCodeInspections.IPC;
  using VaText = Microsoft.VisualStudio.Text;
  using VaTextEditor = Microsoft.VisualStudio.Text.Editor;

  /// <summary>
  /// A fix delivered from a plugin.
  /// </summary>
  abstract internal class QuickFixCT : Range, IQuickFix
  {
    // When building from stored results (from the rez files), the code might have to take special considerations
    [ThreadStatic]
    internal static bool BuildingFromStoredResults;

    private bool inside_PostprocessClangTidyData = false;
    private bool first_postprocess_infomsg;

    bool[] Valid_shared;

    static Dictionary<string, Func<QuickFixSketch, ITextSnapshot, QuickFixCT>> MakeFactory()
    {
      Dictionary<string, Func<QuickFixSketch, ITextSnapshot, QuickFixCT>> r = new Dictionary<string, Func<QuickFixSketch, ITextSnapshot, QuickFixCT>>();

      foreach (Type type in LoadableTypes.Of(System.Reflection.Assembly.GetExecutingAssembly()))
      {
        // ignore classes under development
        if (type.GetCustomAttributes(typeof(InDevelopmentAttribute), false).Length > 0)
          continue;

        var attrList = type.GetCustomAttributes(typeof(CheckAttribute), false);

        System.Reflection.ConstructorInfo ci = null;
        foreach (var attr in attrList)
        {
          var target = (attr as CheckAttribute).target ?? "";

          if (ci == null)
            ci = type.GetConstructor(new Type[] { typeof(QuickFixSketch), typeof(ITextSnapshot) });

          r[target] = (QuickFixSketch qfs, ITextSnapshot snapshot) => ci.Invoke(new object[] { qfs, snapshot }) as QuickFixCT;
        }
      }


      return r;
    }

    static readonly Dictionary<string, Func<QuickFixSketch, ITextSnapshot, QuickFixCT>> factory = MakeFactory();
    public static QuickFixCT    Create(QuickFixSketch qfs, ITextSnapshot snapshot)
    {
      QuickFixCT fix = null;
      Func<QuickFixSketch, ITextSnapshot, QuickFixCT> ctor;
      if (factory.TryGetValue(qfs.CheckName, out ctor))
        fix = ctor(qfs, snapshot);
      else if (factory.TryGetValue("", out ctor))
        fix = ctor(qfs, snapshot);
      else
        fix = new DefaultQuickFix(qfs, snapshot);

      if (fix != null)
        try
        {
          if (fix.FinishInitialization(qfs) == false) // (some) Exceptions aren't caught in FinishInitialization, so we need to catch them here as well. 
            fix = null;
        }
        catch { fix = null; }

      return fix;
    }

    public virtual List<IQuickFixAction> Actions { get; private set; } = new List<IQuickFixAction>();

    private readonly WeakReference qfs = new WeakReference(null);

    protected QuickFixCT(QuickFixSketch qfs, ITextSnapshot snapshot)
    {
      CheckName          = qfs.CheckName;
      Tooltip            = qfs.Tooltip;
      this.snapshot      = snapshot;
      mode               = (VaText.SpanTrackingMode) qfs.pendingTriggerSpan.mode;
      start              = qfs.pendingTriggerSpan.start;
      length             = qfs.pendingTriggerSpan.length;
      TriggerLine        = qfs.TriggerLine;
      Filename           = ParseResultsCT.NormalizePath(qfs.Filename);
      guid               = qfs.guid;
      if (qfs.Valid_shared == null) qfs.Valid_shared = new bool[] { qfs.Valid };
      Valid_shared       = qfs.Valid_shared; // by passing this variable from function to function, we can change 'Valid' anywhere, and everywhere it's changed
    }

    protected bool  FinishInitialization(QuickFixSketch qfs)
    {
      // create actions
      foreach (QuickFixActionSketch sketch_action in qfs.Actions)
        Actions.Add(CreateQuickFixAction(sketch_action, this));

      // Since clang-tidy doesn't handle include/remove fixes propertly, some postprocessing is needed
      try
      {
        inside_PostprocessClangTidyData = true;
        first_postprocess_infomsg = true;
        if (PostprocessClangTidyData(qfs) == false) // quick fix wants to remove itself 
          return false;
      }
      finally
      {
        inside_PostprocessClangTidyData = false;
      }


      RecreateSpans(snapshot, true, true);

      return true;
    }
    protected bool              RemoveFix(QuickFixSketch qfs, string reason)
    {
      if (first_postprocess_infomsg)
      {
        qfs.parent.info.debug_stdout += "\nPostprocessing info:\n";
        first_postprocess_infomsg = false;
      }

      qfs.parent.info.debug_stdout += string.Format("{0} removed in {1}@{2}: {3}\n", qfs.CheckName, qfs.Filename, qfs.TriggerLine, reason);
      return false;
    }
    protected virtual IQuickFixAction   CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
    {
      return new QuickFixActionCT(qfas, qf);
    }

    /// <summary>
    ///   Validate and postprocess the quick-fix
    /// </summary>
    /// <remarks>
    ///   <para>
    ///     Since some clang-tidy checks refer to include files directly in the return value of clang-tidy (not in the
    ///     message itself) we finish initialization here. This overridable function is the place to offer
    ///     recommendations on how to treat fixes from clang-tidy.
    ///   </para>
    ///   <para>
    ///     One very useful capability here is to remove a fix by returning false it that fix should be treated
    ///     better elsewhere.
    ///   </para>
    ///   <para>
    ///     Another important option offered by subclassing this is to extend fixes with other fixes, even fixes made in
    ///     VAssistX.
    ///   </para>
    /// </remarks>
    protected virtual bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      bool validity = true;
      foreach (var pair in Actions.Zip(qfs.Actions, (first, second) => Tuple.Create(first, second)))
        validity &= pair.Item1.PostprocessClangTidyData(pair.Item2);

      string list = Tooltip;
      string context = Actions[0].Message;
      ChangeMessageText(ref list, ref context, qfs);
      if (((object)list != (object)Tooltip))
        Tooltip = list;
      if ((object)context != (object)Actions[0].Message)
        Actions[0].Message = context;

      return validity;
    }

    protected virtual void  ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
    {
      // Default (anything) message changes done here. First of all, the Tooltip and the first Action's message are treated as "common messages" -
      //   all other types of messages must be handled in either derived classes or from plugin managers.
      foreach (MessagesAttribute attr in this.GetType().GetCustomAttributes(typeof(MessagesAttribute), false))
      {
        // If the target of the message is specific to one check, but this is not the message being changed at the moment, 
        if (!string.IsNullOrWhiteSpace(attr.target) && this.CheckName != attr.target)
          continue; // skip the message change

        if (!string.IsNullOrWhiteSpace(attr.list))
          list = attr.list;
        if (!string.IsNullOrWhiteSpace(attr.context))
          context = attr.context;
      }
    }

    //
    // VS Conversion and helper layer
    //
    public void RecreateSpans(ITextSnapshot snapshot, bool recursive = true, bool force = false)
    {
      this.snapshot = snapshot;
      if (force || TriggerSpan?.TextBuffer?.CurrentSnapshot != snapshot)
        TriggerSpan = snapshot?.CreateTrackingSpan(start, length, mode);

      if (recursive)
        foreach (IQuickFixAction fa in Actions)
        {
          foreach (Replacement r in fa.Replacements)
            r.RecreateSpan(force);

          foreach (Replacement r in fa.Replacements_new)
            r.RecreateSpan(force);
        }
    }

    public bool HasSpans(bool recursive = true)
    {
      if (recursive)
        foreach (IQuickFixAction fa in Actions)
        {
          foreach (Replacement r in fa.Replacements)
            if (r.Span == null)
              return false;

          foreach (Replacement r in fa.Replacements_new)
            if (r.Span == null)
              return false;
        }

      return TriggerSpan != null;
    }

    public virtual bool Valid
    {
      get { return Valid_shared[0]; }
      set { Valid_shared[0] = value; }
    }

    public virtual CursorActions CursorAction
    {
      get
      {
        var attrList = this.GetType().GetCustomAttributes(typeof(CursorActionAttribute), false);
        foreach (var attr in attrList)
          return (attr as CursorActionAttribute).action;

        return CursorActions.none;
      }
    }

    public IEnumerable<Replacement> AllReplacements
    {
      get
      {
        foreach (IQuickFixAction action in Actions)
          foreach (Replacement r in action.Replacements)
            yield return r;
      }
    }

    /// <summary>
    ///     Check if the quick fix can be carried out without manual intervention after the user, for instance,
    ///     has selected a text binding.
    /// </summary>
    ///
    /// <remarks>
    ///     <code>CanFix = false</code> means the QF cannot be carried out without user intervenction -
    ///     there will be no SnapshotSpan. Instead the QF can be used as a rename text binding only.<br />
    ///     <code>CanFix = true</code> means the quick fix is ready to carry out.
    /// </remarks>
    public bool CanFix
    {
      get { return Actions.Any(a => a.Replacements.Any()); }
    }

    internal static void PostprocessDefaultCheckerConfigurations(ref Dictionary<string, QuickFixCheckerConfiguration> configurations)
    {
      if (configurations == null)
        configurations = new Dictionary<string, QuickFixCheckerConfiguration>();

      try
      {
        foreach (Type type in LoadableTypes.Of(System.Reflection.Assembly.GetExecutingAssembly()))
        {
          // ignore checkers under development
          if (type.GetCustomAttributes(typeof(InDevelopmentAttribute), false).Length > 0)
            continue;

          // Get the check attributes applied to this type. If it's not a check type this loop won't repeat.
          foreach (CheckAttribute checkAttr in type.GetCustomAttributes(typeof(CheckAttribute), false))
          {
            if (string.IsNullOrWhiteSpace(checkAttr.target))
              continue;

            if (!configurations.ContainsKey(checkAttr.target))
              configurations[checkAttr.target] = new QuickFixCheckerConfiguration(
                  checkAttr.target,
                  checkAttr.friendlyName,
                  checkAttr.defaultLevel,
                  checkAttr.category,
                  checkAttr.registryKey,
                  null,
                  checkAttr.defaultDisabled,
                  checkAttr.hardcodedSets);

            configurations[checkAttr.target].type = type;

            // Get hardcoded options
            foreach (HardcodedOptionAttribute hardcodedAttr in type.GetCustomAttributes(typeof(HardcodedOptionAttribute), true)) // inherit from base class - subclasses can be the configurable edition of the base
              configurations[checkAttr.target].HardcodedOptions[hardcodedAttr.name] = hardcodedAttr.value;

            // Grab all configurations for this Check.
            Dictionary<string, CheckConfigurationAttribute> declaredConfigurations = new Dictionary<string, CheckConfigurationAttribute>();
            foreach (CheckConfigurationAttribute check_configuration in type.GetCustomAttributes(typeof(CheckConfigurationAttribute), false))
            {
              try
              {
                declaredConfigurations[check_configuration.configuration_name] = check_configuration;
              }
              catch { } // if that failed for some reason, then just ignore it as it will cause an exception further down anyway...
            }

            // Assign the checker options with the values for each configuration for this Check <- this is the CheckOption class
            if (declaredConfigurations.Count == 0)
              continue;

            foreach (CheckOptionAttribute coa in type.GetCustomAttributes(typeof(CheckOptionAttribute), false))
            {
              try
              {
                CheckConfigurationAttribute cca = declaredConfigurations[coa.configuration_name];

                cca.options.Add(Tuple.Create<string, string>(coa.name, coa.value));

                if (coa.@default)
                  cca.default_option = cca.options.Count - 1;
              }
              catch { }
            }

            // Commit the check options to the check configuration
            foreach (var pair in declaredConfigurations)
            {
              try
              {
                QuickFixCheckerOptionConfiguration.CheckerOptionType type_of_option = QuickFixCheckerOptionConfiguration.CheckerOptionType.Combo;
                string initial_value_of_option = "";

                if (pair.Value as TextCheckConfigurationAttribute != null)
                {
                  type_of_option = QuickFixCheckerOptionConfiguration.CheckerOptionType.Text;
                  initial_value_of_option = (pair.Value as TextCheckConfigurationAttribute).initial_value;
                }

                CheckConfigurationAttribute c = pair.Value;
                configurations[checkAttr.target].Options[pair.Key] = new QuickFixCheckerOptionConfiguration(
                  c.description,
                  c.options.ConvertAll(name_value => new QuickFixCheckerOptionValueConfiguration(name_value.Item1, name_value.Item2)),
                  c.default_option,
                  type_of_option,
                  initial_value_of_option);
              }
              catch { }
            }
          }
        }
      }
      catch { }
    }
    // End of IQuickFix implementation

    public virtual string CheckName { get; private set; }
    public virtual string Tooltip { get; private set; }

    public virtual ITextSnapshot snapshot { get; private set; }
    public virtual ITrackingSpan TriggerSpan { get; private set; }
    public virtual int TriggerLine { get; set; }
    public virtual string Filename { get; private set; }

    /// <summary>
    /// Span tracking mode for the defining span
    /// </summary>
    public virtual SpanTrackingMode mode { get; private set; }
    public virtual Guid             guid { get; private set; }
  }
}

using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.PW {
///<summary>
/// Single source of truth for the "Cores" / "Low priority" combos: every combo showing these
/// options calls the same primitives, so the combos can never disagree on an option's
/// position or wording.
///</summary>
internal static class PWCoreCombo {
  /// <summary>
  /// The "Cores" combo's entries, in the order the combo lists them: the fixed options first,
  /// "Explicit (below)" last.
  /// </summary>
  static readonly Tuple<PWCoresMode, string>[] CoresModeLabels = {
    new Tuple<PWCoresMode, string>(PWCoresMode.All, "All"),
    new Tuple<PWCoresMode, string>(PWCoresMode.None, "None"),
    new Tuple<PWCoresMode, string>(PWCoresMode.Half, "1/2"),
    new Tuple<PWCoresMode, string>(PWCoresMode.Third, "1/3"),
    new Tuple<PWCoresMode, string>(PWCoresMode.Quarter, "1/4"),
    new Tuple<PWCoresMode, string>(PWCoresMode.TwoThirds, "2/3"),
    new Tuple<PWCoresMode, string>(PWCoresMode.ThreeQuarters, "3/4"),
    new Tuple<PWCoresMode, string>(PWCoresMode.Explicit, "Explicit (below)"),
  };

  /// <summary>
  /// The "Low priority" combo's entries, same order rule as <see cref="CoresModeLabels"/>:
  /// "Explicit (below)" last.
  /// </summary>
  static readonly Tuple<PWLowPriMode, string>[] LowPriModeLabels = {
    new Tuple<PWLowPriMode, string>(PWLowPriMode.All, "All"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.AllButOne, "All but one"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.None, "None"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.Half, "1/2"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.Third, "1/3"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.Quarter, "1/4"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.TwoThirds, "2/3"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.ThreeQuarters, "3/4"),
    new Tuple<PWLowPriMode, string>(PWLowPriMode.Explicit, "Explicit (below)"),
  };

  /// <summary>
  /// The concurrency cap (cores the analysis may occupy) for a "Cores" combo index: the index
  /// is clamped to 0..7 and taken as the cores mode; <paramref name="explicitCores"/> (negative
  /// counts as 0) is the count used by the explicit mode.
  /// </summary>
  public static int ResolveAllowed(int coresModeIndex, int explicitCores) {
    PWConcurrencyGroup cc = new PWConcurrencyGroup();
    cc.CoresMode = (PWCoresMode)Clamp(coresModeIndex, 0, 7);
    cc.ExplicitCores = explicitCores < 0 ? 0 : explicitCores;
    return cc.ResolveCores(Environment.ProcessorCount);
  }

  /// <summary>
  /// Cores-combo entries in <see cref="CoresModeLabels"/> order, each fixed option with its
  /// cap in parentheses (e.g. "1/2 (8)"). "Explicit (below)" keeps its base label, and "None"
  /// reads "None (min 1)".
  /// </summary>
  public static List<string> BuildCoresItems() {
    int total = Environment.ProcessorCount;
    PWConcurrencyGroup cc = new PWConcurrencyGroup();
    List<string> items = new List<string>();
    foreach (Tuple<PWCoresMode, string> option in CoresModeLabels) {
      // "Explicit" keeps its base label; every fixed option shows its typical cap.
      cc.CoresMode = option.Item1;
      items.Add(option.Item1 == PWCoresMode.Explicit ? option.Item2 : option.Item1 == PWCoresMode.None ? "None (min 1)" : $"{option.Item2} ({cc.ResolveCores(total)})");
    }
    return items;
  }

  /// <summary>
  /// Low-priority entries in <see cref="LowPriModeLabels"/> order: each option's share of
  /// <paramref name="allowed"/> in parentheses, e.g. "2/3 (11)".
  /// </summary>
  public static List<string> BuildLowPriItems(int allowed) {
    PWConcurrencyGroup cc = new PWConcurrencyGroup();
    List<string> items = new List<string>();
    foreach (Tuple<PWLowPriMode, string> option in LowPriModeLabels) {
      // "Explicit" keeps its base label; every fixed option shows its share of the budget.
      cc.LowPriMode = option.Item1;
      items.Add(option.Item1 == PWLowPriMode.Explicit ? option.Item2 : $"{option.Item2} ({cc.ResolveLowPriorityCores(allowed)})");
    }
    return items;
  }

  /// <summary>The low-priority mode at a "Low priority" combo <paramref name="index"/> (AllButOne when out of range).</summary>
  public static PWLowPriMode LowPriModeAt(int index) => index >= 0 && index < LowPriModeLabels.Length ? LowPriModeLabels[index].Item1 : PWLowPriMode.AllButOne;

  /// <summary>The "Low priority" index of <paramref name="mode"/> (0 if unlisted).</summary>
  public static int IndexOfLowPriMode(PWLowPriMode mode) {
    for (int e = 0; e < LowPriModeLabels.Length; e++)
      if (LowPriModeLabels[e].Item1 == mode)
        return e;

    return 0;
  }

  static int Clamp(int v, int lo, int hi)
    => v < lo ? lo : v > hi ? hi : v;
} // class PWCoreCombo
} // namespace TelvoVan.VaCodeInspections.PW

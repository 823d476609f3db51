using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Groups of Project-Wide settings. A group carries its own Overridden flag: the group is
    /// the unit of the global/solution switch.
    /// </summary>
    internal abstract class PWSettingsGroup
    {
        public bool Overridden { get; set; }
    }

    /// <summary>
    /// Startup settings.
    /// </summary>
    internal sealed class PWStartupGroup : PWSettingsGroup
    {
        public PWStartupMode Mode { get; set; } = PWStartupMode.Ask;
        public bool HideDisabledBar { get; set; }
        public PWStartupMode? LastActiveMode { get; set; }
    }

    /// <summary>
    /// Newly added projects and projects previously excluded.
    /// </summary>
    internal sealed class PWIncludeGroup : PWSettingsGroup
    {
        public PWInitialInclude InitialInclude { get; set; } = PWInitialInclude.Ask;
        public PWNewProjectPolicy NewProject { get; set; } = PWNewProjectPolicy.Ask;
        public PWExcludedProjectPolicy ExcludedProject { get; set; }
    }

    /// <summary>
    /// How a project target change is handled.
    /// </summary>
    internal sealed class PWTargetChangeGroup : PWSettingsGroup
    {
        public PWTargetChangePolicy Policy { get; set; } = PWTargetChangePolicy.Ask;
    }

    /// <summary>
    /// One recorded answer, targets identical through <see cref="PWTarget.IsSame"/>.
    /// </summary>
    internal sealed class PWTargetDecision
    {
        public string Target { get; set; }
        public PWTargetChangePolicy Policy { get; set; }
    }

    /// <summary>
    /// The target state beyond the policy, which lives on its group: the origin target and
    /// the decisions recorded per target, targets compared through <see cref="PWTarget.IsSame"/>.
    /// </summary>
    internal sealed class PWTargetStateGroup : PWSettingsGroup
    {
        /// <summary>
        /// The decision recorded for <paramref name="target"/>, null when there is none.
        /// </summary>
        public PWTargetChangePolicy? DecisionFor(string target)
        {
            var d = Decisions?.Find(x => PWTarget.IsSame(x?.Target, target));
            return d == null ? (PWTargetChangePolicy?)null : d.Policy;
        }

        /// <summary>
        /// Records <paramref name="policy"/> for <paramref name="target"/>, replacing a
        /// decision for an identical target.
        /// </summary>
        public void SetDecision(string target, PWTargetChangePolicy policy)
        {
            Decisions = Decisions ?? new List<PWTargetDecision>();
            var d = Decisions.Find(x => PWTarget.IsSame(x?.Target, target));
            if (d != null)
                d.Policy = policy;
            else
                Decisions.Add(new PWTargetDecision { Target = target, Policy = policy });
        }

        /// <summary>
        /// The decision for <paramref name="target"/> is dropped.
        /// </summary>
        public void ClearDecision(string target)
            => Decisions?.RemoveAll(x => PWTarget.IsSame(x?.Target, target));

        /// <summary>
        /// True when <paramref name="target"/> carries a Disable decision.
        /// </summary>
        public bool IsDisabled(string target) => DecisionFor(target) == PWTargetChangePolicy.Disable;
        public string OriginTarget { get; set; }
        public List<PWTargetDecision> Decisions { get; set; } = new List<PWTargetDecision>();
    }

    /// <summary>
    /// Project-Wide checker set and the policy for checker changes.
    /// </summary>
    internal sealed class PWCheckersGroup : PWSettingsGroup
    {
        public string SetName { get; set; } = "ProjectWide";
        public PWChangePolicy ChangePolicy { get; set; } = PWChangePolicy.Ask;
    }

    /// <summary>
    /// The per-solution state of the Project-Wide checkers list: the set name and signature
    /// hash it was last parsed from.
    /// </summary>
    internal sealed class PWCheckersStateGroup : PWSettingsGroup
    {
        public string ParsedSetName { get; set; } = "";
        public string ParsedSignatureHash { get; set; } = "";
    }

    /// <summary>
    /// Project-Wide fan-out: the policy and the project count threshold, 20 by default.
    /// </summary>
    internal sealed class PWFanoutGroup : PWSettingsGroup
    {
        public PWFanoutPolicy Policy { get; set; }
        public int Threshold { get; set; } = 20;
    }

    /// <summary>
    /// Concurrent checker processes of a project-wide run: the share of the machine's cores
    /// and the share of those left at low process priority.
    /// Cores modes are exact by definition on any machine ("half" is half, not "all but one").
    /// </summary>
    internal sealed class PWConcurrencyGroup : PWSettingsGroup
    {
        public PWCoresMode CoresMode { get; set; } = PWCoresMode.Half;
        public int ExplicitCores { get; set; }
        public PWLowPriMode LowPriMode { get; set; } = PWLowPriMode.AllButOne;
        public int LowPriorityCores { get; set; }

        /// <summary>
        /// Core count this group means on a machine with the given logical processors,
        /// clamped to 1..logical.
        /// </summary>
        public int ResolveCores(int logical)
        {
            if (logical < 1)
                logical = 1;
            int r;
            switch (CoresMode)
            {
                case PWCoresMode.All: r = logical; break;
                case PWCoresMode.None: r = 1; break;
                case PWCoresMode.Half: r = logical / 2; break;
                case PWCoresMode.Third: r = logical / 3; break;
                case PWCoresMode.Quarter: r = logical / 4; break;
                case PWCoresMode.TwoThirds: r = logical * 2 / 3; break;
                case PWCoresMode.ThreeQuarters: r = logical * 3 / 4; break;
                case PWCoresMode.Explicit: r = ExplicitCores > 0 ? ExplicitCores : logical; break;
                default: r = logical; break;
            }
            if (r < 1)
                r = 1;               // at least one process
            if (r > logical)
                r = logical;
            return r;
        }

        /// <summary>
        /// Cores of the given allowed cores that run at low process priority: the low-priority
        /// share, clamped to 0..allowed.
        /// </summary>
        public int ResolveLowPriorityCores(int allowed)
        {
            if (allowed < 0)
                allowed = 0;
            int r;
            switch (LowPriMode)
            {
                case PWLowPriMode.All: r = allowed; break;
                case PWLowPriMode.AllButOne: r = allowed - 1; break;
                case PWLowPriMode.None: r = 0; break;
                case PWLowPriMode.Half: r = allowed / 2; break;
                case PWLowPriMode.Third: r = allowed / 3; break;
                case PWLowPriMode.Quarter: r = allowed / 4; break;
                case PWLowPriMode.TwoThirds: r = allowed * 2 / 3; break;
                case PWLowPriMode.ThreeQuarters: r = allowed * 3 / 4; break;
                case PWLowPriMode.Explicit: r = LowPriorityCores; break;
                default: r = 0; break;
            }
            if (r < 0)
                r = 0;
            if (r > allowed)
                r = allowed;
            return r;
        }

        /// <summary>
        /// Cores that keep normal priority on the given machine: the resolved cores less the
        /// low-priority share.
        /// </summary>
        public int ResolveNormalPriorityCount(int logical)
        {
            int cores = ResolveCores(logical);
            return cores - ResolveLowPriorityCores(cores);
        }

        /// <summary>
        /// Pulls both explicit fields into the machine's reach: the explicit core count into
        /// 1..logical, and the explicit low-priority share into 0..the resolved cores.
        /// True when anything changed.
        /// </summary>
        public bool ClampToMachine(int logical)
        {
            if (logical < 1)
                logical = 1;
            bool changed = false;
            if (CoresMode == PWCoresMode.Explicit)
            {
                int c = ExplicitCores < 1 ? 1 : (ExplicitCores > logical ? logical : ExplicitCores);
                if (c != ExplicitCores)
                {
                    ExplicitCores = c;
                    changed = true;
                }
            }
            if (LowPriMode == PWLowPriMode.Explicit)
            {
                int resolved = ResolveCores(logical);   // explicit cores settled above
                int lp = LowPriorityCores < 0 ? 0 : (LowPriorityCores > resolved ? resolved : LowPriorityCores);
                if (lp != LowPriorityCores)
                {
                    LowPriorityCores = lp;
                    changed = true;
                }
            }
            return changed;
        }
    }
}

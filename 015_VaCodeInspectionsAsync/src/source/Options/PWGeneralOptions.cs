/*
 * Declares a key-value settings store with per-call defaults and the enumerations for general
 * options. Each enumeration fixes its members' numbers explicitly, so reordering members keeps
 * their values. The options cover excluded and new projects, initial inclusion, core and
 * low-priority process counts, project language and ordering, handling of changes that fan out to
 * other files, and debug output channels.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelvoVan.VaCodeInspections.PW
{
    internal interface IPWConfigStore
    {
        /// <summary>
        /// Getters take the value to return when a key has no stored value.
        /// </summary>
        int GetInt(string key, int defaultValue);
        string GetString(string key, string defaultValue);
        void SetInt(string key, int value);
        void SetString(string key, string value);
    }

    internal enum PWExcludedProjectPolicy
    {
        LeaveInDb = 0,
        Cleanup = 1,
    }

    internal enum PWInitialInclude
    {
        All = 0,
        None = 1,
        Ask = 2,
    }

    /// <summary>
    /// Picks the share of cores to use, or an explicit count under Explicit.
    /// </summary>
    internal enum PWCoresMode
    {
        All = 0,
        None = 1,
        Half = 2,
        Third = 3,
        Quarter = 4,
        TwoThirds = 5,
        ThreeQuarters = 6,
        Explicit = 7,
    }

    /// <summary>
    /// Uses the same numbers as PWCoresMode for shared members and adds AllButOne as 8.
    /// </summary>
    internal enum PWLowPriMode
    {
        All = 0,
        None = 1,
        Half = 2,
        Third = 3,
        Quarter = 4,
        TwoThirds = 5,
        ThreeQuarters = 6,
        Explicit = 7,
        AllButOne = 8,
    }

    internal enum PWNewProjectPolicy
    {
        Add = 0,
        No = 1,
        Ask = 2,
    }

    internal enum PWProjectLanguage
    {
        Cpp = 0,
        ManagedCpp = 1,
        NotCpp = 2,
    }

    internal enum PWProjectOrder
    {
        SolutionFolders = 0,
        ByName = 1,
        SolutionOrder = 2,
    }

    internal enum PWFanoutPolicy
    {
        ReparseOnSave = 0,
        ReparseDuringEditing = 1,
        Ignore = 2,
        Ask = 3,
    }

    internal enum DebugChannel
    {
        Queue = 0,
        Results = 1,
        Stats = 2,
        LogMessages = 3
    }
}

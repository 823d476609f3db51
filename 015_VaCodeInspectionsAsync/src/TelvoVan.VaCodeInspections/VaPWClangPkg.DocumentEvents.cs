using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents4, IVsSolutionLoadEvents, IVsUpdateSolutionEvents3, IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents, IVsRunningDocTableEvents4
    {
        public int OnAfterSave(uint docCookie)
        {
            // The doc cookie identifies the doc by RDT cookie; resolve the document path.
            try
            {
                var rdt = Package.GetGlobalService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
                if (rdt == null)
                    return VSConstants.S_OK;
                uint flags, readLocks, editLocks, itemId;
                string moniker;
                IVsHierarchy pHierOut;
                IntPtr punkDocDataOut;
                rdt.GetDocumentInfo(docCookie, out flags, out readLocks, out editLocks,
                                    out moniker, out pHierOut, out itemId, out punkDocDataOut);
                if (punkDocDataOut != IntPtr.Zero)
                    Marshal.Release(punkDocDataOut);

                // A save of the project root item is a project-settings
                // change, not a content change, so the whole project is enqueued.
                if (pHierOut != null && itemId == VSConstants.VSITEMID_ROOT)
                {
                    Trace.WriteLine("VA: project file saved (" + moniker + ") - treating as a project settings change");
                    EnqueueProjectChange(pHierOut);
                    return VSConstants.S_OK;
                }

                if (!string.IsNullOrEmpty(moniker))
                    NotifyFileSavedCoalesced(moniker);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: OnAfterSave error: " + ex.Message);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeFirstDocumentLock(IVsHierarchy pHier, uint itemid, string pszMkDocument)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterSaveAll()
        {
            // Flush any saves that are still pending.
            try { FlushPendingSavesNow(); }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: OnAfterSaveAll error: " + ex.Message);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterLastDocumentUnlock(IVsHierarchy pHier, uint itemid, string pszMkDocument, int fClosedWithoutSaving)
        {
            try
            {
                // Only closes that discarded unsaved changes are reported.
                if (fClosedWithoutSaving != 0)
                {
                    NotifyTrackedDocClosedDiscarded();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: OnAfterLastDocumentUnlock error: " + ex.Message);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Convert IVsProject[] (each entry is an IVsHierarchy in practice) into
        /// IVsHierarchy and enqueue each distinct project once.
        /// </summary>
        private void EnqueueUniqueProjects(IVsProject[] rgpProjects, int count)
        {
            if (rgpProjects == null || count <= 0)
                return;
            var seen = new HashSet<IVsHierarchy>();
            for (int i = 0; i < count && i < rgpProjects.Length; i++)
            {
                var hier = rgpProjects[i] as IVsHierarchy;
                if (hier == null)
                    continue;
                if (!seen.Add(hier))
                    continue;
                EnqueueProjectChange(hier);
            }
        }

        internal static string ProjectKindAsString(EnvDTE.Project p)
        {
            try { return p.Kind; }
            catch { return null; }
        }

#if false // other copies: InspectionsMenuState is in VaCodeInspectionsAsync/VaPWClangPkg.cs, WalkItemCounters in VA_Checks_PW.cs
        internal enum InspectionsMenuState
        {
            Unavailable = 0,
            On = 1,
            Off = 2,
        }

        private struct WalkItemCounters
        {
            public long Visited;
            public long Collected;
            public long Enum_ms;
            public long Probe_ms;
        }
#endif
    }
}

// The member of VaPWClangPkg that PickAndCloneThenStart calls and no slice writes.
namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg
    {
        /// <summary>
        /// The server was closed in the middle of a load: claim the cloned database for the current target and forget its
        /// recorded parse results (as ReplaceDbAsync does), so the next start loads and inspects it afresh.
        /// </summary>
        private void RestartLoadAndSave()
        {
            ClaimClearedDatabaseForCurrentTarget();
            ForgetParsedCheckers();
        }
    }
}

/*
 * Serves as the process entry point, passing its command-line arguments unchanged to
 * CIServerRegistration.main.
 */
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.Server {
    class Program {
        static void Main(string[] args) {
             TelvoVan.VaCodeInspections.IPC.CIServerRegistration.main(args);
        }
    }
}

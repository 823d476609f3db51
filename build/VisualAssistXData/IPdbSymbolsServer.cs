namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    // The contract of VaPdbSymbolServer64.exe, as SymbolsExplorer (the client) calls it.
    [ServiceContract]
    public interface IPdbSymbolsServer
    {
        [OperationContract]
        void CheckServiceConnection();

        [OperationContract]
        void CloseConsoleWindow();

        [OperationContract]
        void Shutdown();

        [OperationContract]
        void SetSymbolsDirectories(string directories);

        [OperationContract]
        byte[] GetAllSymbols(string pdb, bool usepdb, uint chunk_index, uint chunk_size);

        [OperationContract]
        ulong? GetImageBaseAddress(string pe);

        [OperationContract]
        List<Tuple<string, Symbol, ulong>> FindAddresses(Dictionary<Tuple<string, bool?>, List<Tuple<string, ulong, string>>> addresses);
    }
}

using Microsoft.VisualStudio.ComponentModelHost;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;

namespace DradaVia.VisualAssist.MEF
{
    // MEF exports of the VS composition (IComponentModel), for the VA parts that are not MEF-created themselves.
    public static class VaExportProvider
    {
        private static IComponentModel ComponentModel =>
            Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider?.GetService(typeof(SComponentModel)) as IComponentModel;

        public static IEnumerable<Export> GetExports(Type type, string contractName, ImportCardinality cardinality)
        {
            ExportProvider provider = ComponentModel?.DefaultExportProvider;
            if (provider == null)
                return null;

            var import = new ContractBasedImportDefinition(contractName ?? AttributedModelServices.GetContractName(type),
                AttributedModelServices.GetTypeIdentity(type), null, cardinality, false, false, CreationPolicy.Any);
            return provider.GetExports(import);
        }

        public static bool TryGetService(Type type, out object service)
        {
            service = null;
            try
            {
                service = GetExports(type, null, ImportCardinality.ZeroOrMore)?.FirstOrDefault()?.Value;
            }
            catch (Exception)
            {
            }
            return service != null;
        }

        public static bool TryGetService<T>(out T service) where T : class
        {
            TryGetService(typeof(T), out object value);
            service = value as T;
            return service != null;
        }

        public static void SatisfyImports(object part)
        {
            ICompositionService composition = ComponentModel?.DefaultCompositionService;
            if (composition != null)
                composition.SatisfyImportsOnce(part);
        }
    }
}

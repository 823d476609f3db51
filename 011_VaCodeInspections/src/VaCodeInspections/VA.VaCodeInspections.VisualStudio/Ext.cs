/*
 * Wraps evaluated property reads on Visual C++ rule storage so that any exception from the lookup
 * becomes an empty string.
 */
using System;
using Microsoft.VisualStudio.VCProjectEngine;

namespace TelvoVan.VaCodeInspections.VisualStudio  {
    static class Ext {
        internal static bool TryGetEvaluatedPropertyValue(this IVCRulePropertyStorage store, string propName, out string propValue) {
            try {
                propValue = store.GetEvaluatedPropertyValue(propName);
                return true;
            } catch (Exception) {
                // An out value is required on every path, so failure yields an empty string rather
                // than null.
                propValue = string.Empty;
                return false;
            }
        }
        /// <summary>
        /// A failed lookup looks the same here as an empty value.
        /// </summary>
        internal static string GetEvaluatedPropertyValueOrDefault(this IVCRulePropertyStorage store, string propName) {
            try {
                return store.GetEvaluatedPropertyValue(propName);
            } catch (Exception) {
                return string.Empty;
            }
        }
    }
}

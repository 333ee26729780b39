using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PluginBase;

namespace Storage.Plugins.CheckLicense
{
    public partial class CheckLicensePlugin
    {
        /// <summary>
        /// Debug output of an input parameter holding an entity: one line per attribute. Any other
        /// value throws, which AnalyseALVORIAName logs.
        /// </summary>
        private void DebugEntityParameter(DefaultWorker<ManagedConnection> inWP, KeyValuePair<string, object> inParameter)
        {
            foreach (var attribute in ((Entity)inParameter.Value).Attributes)
            {
                inWP.Debugger?.Information(inParameter.Key + "." + attribute.Key + ": " + attribute.Value);
            }
        }

        /// <summary>
        /// Debug output of a shared variable: its type.
        /// </summary>
        private void DebugSharedVariable(DefaultWorker<ManagedConnection> inWP, KeyValuePair<string, object> inVariable)
        {
            inWP.Debugger?.Information(inVariable.Key + " is " + inVariable.Value?.GetType().FullName);
        }

        /// <summary>
        /// A cache entry of the same business unit and product that is not yet reset.
        /// </summary>
        private static bool IsCountedLicenseCacheEntry(KeyValuePair<string, object[]> entry, string cacheGroupKey)
        {
            return entry.Value != null && entry.Key.StartsWith(cacheGroupKey);
        }

        /// <summary>
        /// Every counted entry is reset, so each user of the unit and product is checked again.
        /// </summary>
        private static bool IsResettableLicenseCacheEntry(KeyValuePair<string, object[]> entry, string cacheGroupKey)
        {
            return IsCountedLicenseCacheEntry(entry, cacheGroupKey);
        }
    }
}

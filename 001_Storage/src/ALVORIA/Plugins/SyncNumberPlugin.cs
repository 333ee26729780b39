using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.Performance;
using Storage.CrmDataProvider.PluginBase;
using Storage.Plugins.CrmDataProvider.LineItemCount;
using Storage.Plugins.CrmDataProvider.LineItemCount.Debugging;
using System;

namespace Storage.Plugins
{
    public class SyncNumberPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

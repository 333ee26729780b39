using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using ALVORIA.CrmDataProvider;
using ALVORIA.CrmDataProvider.PerfectCoding;
using ALVORIA.CrmDataProvider.Performance;
using ALVORIA.CrmDataProvider.PluginBase;
using ALVORIA.Plugins.CrmDataProvider.LineItemCount;
using ALVORIA.Plugins.CrmDataProvider.LineItemCount.Debugging;
using System;

namespace ALVORIA.Plugins
{
    public class SyncNumberPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

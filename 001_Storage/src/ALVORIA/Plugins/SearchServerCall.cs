using Microsoft.Xrm.Sdk;
using System;
using ALVORIA.CrmDataProvider;
using ALVORIA.CrmDataProvider.Performance;
using ALVORIA.Plugins.CrmDataProvider.LineItemCount.Debugging;
using ALVORIA.Plugins.SPQueryService;

namespace ALVORIA.Plugins
{
    public class SearchServerCall : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

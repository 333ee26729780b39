using Microsoft.Xrm.Sdk;
using System;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.Performance;
using Storage.Plugins.CrmDataProvider.LineItemCount.Debugging;
using Storage.Plugins.SPQueryService;

namespace Storage.Plugins
{
    public class SearchServerCall : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

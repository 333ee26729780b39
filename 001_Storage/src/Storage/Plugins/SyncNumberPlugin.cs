/*
 * CRM plugin entry point whose Execute body is empty, so an event that triggers it changes nothing
 * and throws nothing.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.PluginBase;
using Storage.Plugins.CrmDataProvider.LineItemCount;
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

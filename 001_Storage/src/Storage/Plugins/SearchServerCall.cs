/*
 * CRM plugin entry point whose Execute returns without doing any work.
 */
using Microsoft.Xrm.Sdk;
using System;
using Storage.CrmDataProvider;

namespace Storage.Plugins
{
    public class SearchServerCall : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

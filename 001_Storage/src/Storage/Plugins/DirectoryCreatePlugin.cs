/*
 * Declares a plugin class that can be built with no arguments. Its Execute method receives the
 * service provider and runs no steps.
 */
using Storage.Plugins.CrmDataProvider;
using System;

using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;


namespace Storage.Plugins
{
    public class DirectoryCreatePlugin : IPlugin
    {
        public DirectoryCreatePlugin()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

/*
 * CRM plugin entry point whose Execute returns without using its service provider.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace Storage.Plugins
{
    public class ProductInstallerPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

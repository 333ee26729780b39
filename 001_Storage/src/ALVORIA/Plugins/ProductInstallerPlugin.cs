using Microsoft.Xrm.Sdk;
using System;

namespace ALVORIA.Plugins
{
    public class ProductInstallerPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

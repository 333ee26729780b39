using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using Microsoft.Crm.Sdk.Messages;

namespace Storage.Plugins
{
    /// <summary>
    /// Registered as a plug-in but Execute does nothing, so any step bound to it completes without
    /// changing data.
    /// </summary>
    public class LineItemCountPlugin : IPlugin
    {
        /// <summary>
        /// Executes the specified service provider.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
        }
    }
}

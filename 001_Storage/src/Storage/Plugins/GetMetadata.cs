using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Storage.Plugins
{
    /// <summary>
    /// Registered as a plug-in but Execute does nothing, so any step bound to it completes without
    /// effect.
    /// </summary>
    public class GetMetadata : IPlugin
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

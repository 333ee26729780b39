using Microsoft.Xrm.Sdk;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ALVORIA.LormeLix
{
    /// <summary>
    /// Base of the LormeLix plug-ins: the host calls Execute, which builds a LocalPluginContext from
    /// the service provider and calls the handler registered for the message and primary entity.
    /// </summary>
    public class Plugin : IPlugin
    {
        public class LocalPluginContext
        {
            public IPluginExecutionContext PluginExecutionContext { get; private set; }
            public IOrganizationService OrganizationService { get; private set; }
            public ITracingService TracingService { get; private set; }

            public LocalPluginContext(IServiceProvider serviceProvider)
            {
                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            public void Trace(string message)
            {
                TracingService?.Trace("{0}", message);
            }
        }

        /// <summary>Message name, primary entity name and handler of each registered step.</summary>
        protected Collection<Tuple<string, string, Action<LocalPluginContext>>> RegisteredEvents { get; } = new Collection<Tuple<string, string, Action<LocalPluginContext>>>();

        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }
            var localContext = new LocalPluginContext(serviceProvider);
            var context = localContext.PluginExecutionContext;
            foreach (var step in RegisteredEvents.Where(e => e.Item1 == context.MessageName && e.Item2 == context.PrimaryEntityName))
            {
                step.Item3(localContext);
            }
        }
    }
}

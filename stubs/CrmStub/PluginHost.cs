// Stand-in for what the CRM plug-in host hands to IPlugin.Execute: the execution context, the
// tracing service, the organization service factory and the service provider that gives them out.
using Microsoft.Xrm.Sdk;
using System;
using System.Text;

namespace CrmStub
{
    /// <summary>IPluginExecutionContext with settable properties.</summary>
    public class StubPluginExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; } = 40;
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; } = 2;
        public int Depth { get; set; } = 1;
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; } = "none";
        public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; } = "stand-in";
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; } = Guid.NewGuid();
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; } = true;
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>ITracingService that collects the trace text.</summary>
    public class StubTracingService : ITracingService
    {
        private readonly StringBuilder text = new StringBuilder();

        public string Text => text.ToString();

        public void Trace(string format, params object[] args)
        {
            text.AppendLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>IOrganizationServiceFactory that returns the one stand-in service for any user.</summary>
    public class StubServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService service;

        public StubServiceFactory(IOrganizationService service)
        {
            this.service = service;
        }

        /// <summary>
        /// The user id is ignored. The platform returns a service that runs as that user, or as the
        /// context's user for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId) => service;
    }

    /// <summary>IServiceProvider that hands out the context, the tracing service and the service factory.</summary>
    public class StubServiceProvider : IServiceProvider
    {
        public StubServiceProvider() : this(new StubOrganizationService(), new StubPluginExecutionContext())
        {
        }

        public StubServiceProvider(StubOrganizationService service, StubPluginExecutionContext context)
        {
            Service = service;
            Context = context;
            Tracing = new StubTracingService();
            Factory = new StubServiceFactory(service);
        }

        public StubOrganizationService Service { get; }
        public StubPluginExecutionContext Context { get; }
        public StubTracingService Tracing { get; }
        public StubServiceFactory Factory { get; }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext) || serviceType == typeof(IExecutionContext)) return Context;
            if (serviceType == typeof(ITracingService)) return Tracing;
            if (serviceType == typeof(IOrganizationServiceFactory)) return Factory;
            // Other services the platform also hands out, such as
            // IServiceEndpointNotificationService, give null here.
            return null;
        }
    }
}

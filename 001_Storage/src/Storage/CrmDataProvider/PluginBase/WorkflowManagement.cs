/*
 * Wraps a workflow activity's CodeActivityContext as a ContextManagement. The constructor takes
 * the workflow context, tracing service and organization service factory from the activity's
 * extensions and builds an organization service for the workflow's user. The parameter accessors
 * read the workflow context's input and output parameter collections, logging through the base
 * class. They return default(T) when a value is missing or cannot be cast.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Activities;

namespace Storage.CrmDataProvider.PluginBase
{
  public class WorkflowManagement : ContextManagement
  {
    #region Variables
    private IWorkflowContext  _workflowContext;
    private CodeActivityContext _initialServiceProvider;
    #endregion Variables
    #region Constructors
    /// <summary>
    /// Only subclasses can construct this class. Any failure while reading the extensions or
    /// creating the service is logged and rethrown as InvalidPluginExecutionException, which stops
    /// the workflow step.
    /// </summary>
    protected WorkflowManagement(CodeActivityContext serviceProvider, string inProductName, bool isConfigurationPlugin)
    {
      try
      {
        this.initialServiceProvider = serviceProvider;
        // Obtain the execution context service from the service provider.
        this.Context = serviceProvider.GetExtension<IWorkflowContext>();
        // Obtain the tracing service from the service provider.
        TracingService = serviceProvider.GetExtension<ITracingService>();

        // Obtain the Organization Service factory service from the service provider
        IOrganizationServiceFactory factory = serviceProvider.GetExtension<IOrganizationServiceFactory>();
        // Use the factory to generate the Organization Service.
        this.Information(nameof(WorkflowManagement), "Creating Service for Workflow on User:" + this.Context?.UserId);
        // Context must already be set here, because its UserId decides which user the organization
        // service acts as.
        this.Service = factory.CreateOrganizationService(this.Context.UserId);

        this.IsConfigurationPlugin  = isConfigurationPlugin;
        this.ProductName            = inProductName;
        this.Information(nameof(WorkflowManagement), $"[Workflow] Product Name:{ProductName} - IsConfigurationPlugin:{IsConfigurationPlugin}");
      }
      catch (Exception ex)
      {
        this.Error(nameof(WorkflowManagement), ex);
        throw new InvalidPluginExecutionException("Error in WorkflowManagement plugin", ex);
      }

    }
    #endregion Constructors

    #region Properties
    public IWorkflowContext Context
    {
      get { return _workflowContext; }
      set { _workflowContext = value; }
    }
    public CodeActivityContext initialServiceProvider
    {
      get { return _initialServiceProvider; }
      set { _initialServiceProvider = value; }
    }
    #endregion Properties

    #region Methods
    public override T InputParameter<T>(string inParameterName)
    {
      try
      {
        this.Information(nameof(InputParameter), $"Retrieving '{inParameterName}' as {typeof(T).FullName}");
        // A missing parameter name returns default(T) without logging an error.
        if (this.Context.InputParameters.Contains(inParameterName))
        {
          object value = this.Context.InputParameters[inParameterName];
          if(value != null)
          {
            this.Information(nameof(InputParameter), value.GetType().FullName);
            // A value not already of type T is converted from its string form, e.g. a stored "42"
            // read as int gives 42. A failed conversion is caught and returns default(T).
            if (!typeof(T).IsAssignableFrom(value.GetType()))
            {
              this.Information(nameof(InputParameter));
              return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(value?.ToString());
            }
          }
          // A null value casts to null for reference types. For value types the cast throws, and
          // the catch logs it and returns default(T).
          return (T)value;
        }
      }
      catch (Exception ex)
      { this.Error($"{inParameterName} as {typeof(T).FullName}", ex); }
      return default(T);
    }
    public override T OutputParameter<T>(string inParameterName)
    {
      try
      {
        this.Information(nameof(OutputParameter), $"Retrieving '{inParameterName}' as {typeof(T).FullName}");
        if (this.Context.OutputParameters.Contains(inParameterName))
        {
          object value = this.Context.OutputParameters[inParameterName];
          if (value != null)
          {
            this.Information(nameof(OutputParameter), value.GetType().FullName);
          }
          // No conversion happens here. A value of another type throws InvalidCastException, which
          // is logged below, and default(T) is returned.
          return (T)value;
        }
      }
      catch (Exception ex)
      {
        this.Error($"{inParameterName} as {typeof(T).FullName}", ex);
      }
      return default(T);
    }
    public override void ChangeOrganizationServiceUser(Guid? inNewUserId)
    {
      
    }
    #endregion Methods
  }
}

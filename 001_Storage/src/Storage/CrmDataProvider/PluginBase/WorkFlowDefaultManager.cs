/*
 * Adds typed entity proxies to the workflow context wrapper, built from input parameters, output
 * parameters or pre-images. It also adds a debug switch read once from a settings record and then
 * cached. The constructor always passes false for the configuration flag.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Activities;
using System.Linq;
using System.Text;

namespace Storage.CrmDataProvider.PluginBase
{
  public class WorkFlowDefaultManager : WorkflowManagement
  {
    private string  _overrideDebug;
    private string  _overrideDebugFlag  = "alvoria_debuggingpluginsworkflows";
    bool?           _shouldDebug;
    public WorkFlowDefaultManager(CodeActivityContext serviceProvider, string inProductName) : base(serviceProvider, inProductName, false)
    {
    }
    /// <summary>
    /// The getter supplies the entity for the name, and PluginEntity.CrmProxyFactory wraps it with
    /// this manager. A missing pre-image reaches the factory as null.
    /// </summary>
    private T GetProxy<T>(string inName, Func<string, Entity> inEntityGetter) where T : PluginEntity
    {
      return PluginEntity.CrmProxyFactory<T>(this, inEntityGetter(inName));
    }
    public T GetProxyFromInputParameters<T>(string inParamName) where T : PluginEntity
    {
      return GetProxy<T>(inParamName, InputParameter<Entity>);
    }
    public T GetProxyFromOutputParameters<T>(string inParamName) where T : PluginEntity
    {
      return GetProxy<T>(inParamName, OutputParameter<Entity>);
    }
    public T GetProxyFromPreEntityImage<T>(string inPreImageName) where T : PluginEntity
    {
      return GetProxy<T>(inPreImageName, GetEntityFromPreImage);
    }
    private Entity GetEntityFromPreImage(string preImageName)
    {
      if (this.Context.PreEntityImages.Contains(preImageName))
        return this.Context.PreEntityImages[preImageName];

      // The available image names are logged, each followed by a comma, to show what could have
      // been requested.
      string keys = string.Empty;
      foreach (string item in this.Context.PreEntityImages.Keys)
        keys += item + ",";

      this.Information(nameof(this.GetEntityFromPreImage), $"No such PreImages '{preImageName}'. Found Keys => {keys}");
      return null;
    }

    /// <summary>
    /// When this is null, DebugIsEnabled looks up the owner by ProductName instead.
    /// </summary>
    public virtual string OverrideDebugEntityName { get { return this._overrideDebug; } set { this._overrideDebug = value; } }
    public virtual string DebugEnabledFlag { get { return this._overrideDebugFlag; } set { this._overrideDebugFlag = value; } }

    public bool DebugIsEnabled
    {
      get
      {
        // The query runs once per instance. After a failure _shouldDebug stays unset, so this read
        // returns false and the next read retries.
        if (!this._shouldDebug.HasValue)
        {
          StringBuilder sb = new StringBuilder();
          try
          {
            QueryExpression query = new QueryExpression("alvoria_setting");
            // Joins each setting to its owner by owner id. It keeps only the setting named
            // DebugEnabledFlag under the owner with the override name or ProductName.
            query.AddLink("alvoria_settingowner", "alvoria_settingownerid", "alvoria_settingownerid")
              .LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, this.OverrideDebugEntityName ?? ProductName)
            ;
            query.Criteria.AddCondition("alvoria_name", ConditionOperator.Equal, this.DebugEnabledFlag);
            query.ColumnSet = new ColumnSet("alvoria_value");
            sb.AppendLine("Checking Debug Status");
            EntityCollection result = this.Service.RetrieveMultiple(query);
            // Only a first record whose value is "true", in any letter case, turns debugging on.
            // No record or a null value counts as false.
            this._shouldDebug = ((result.Entities.FirstOrDefault()?.GetAttributeValue<string>("alvoria_value") ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase));

            // The result is also copied to Debugger.DebuggingIsActive.
            Debugger.DebuggingIsActive = this._shouldDebug.Value;
          }
          catch (Exception ex)
          { this.Error(sb.ToString(), ex); }
        }
        return this._shouldDebug.GetValueOrDefault();
      }
    }
  }
}

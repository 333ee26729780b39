/*
 * Loads the name/value settings records that belong to one settings-owner record and serves them
 * by name, either as strings or as converted types. The owner is found by ProductName with the
 * referenced system "Backend". The first read of Settings, the indexer, GetValue or HasSettings
 * runs LoadPluginSettings once. That call builds Query from the owner id (SettingsID), the
 * optional name filters and the overridable _queryFilter, and caches the matching records for the
 * life of the instance. ProductName and the name lists must be set before that first read, because
 * later changes never reload. Lookups and failures are logged through the ContextManagement passed
 * to the constructor.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.CrmDataProvider.PluginBase
{
  public class PluginSettings
  {
    private ContextManagement _pluginManager = null;
    private string _productName = null;

    /// <summary>
    /// Null until Settings is first read. An empty list after loading means no records matched, and
    /// the query is not run again.
    /// </summary>
    private List<PluginSetting> _settings = null;

    /// <summary>
    /// Columns requested for each settings record. LoadPluginSettings reads the name and value
    /// attributes.
    /// </summary>
    internal readonly ColumnSet   settingsColumns = new ColumnSet("alvoria_value", "alvoria_productname", "alvoria_name");

    /// <summary>
    /// Exclusions take precedence: if this list has any entry, NameFilter ignores
    /// IncludedSettingNames.
    /// </summary>
    private List<string> _excludedName = new List<string>();
    private List<string> _includedName = new List<string>();

    /// <summary>
    /// Guid.Empty means the owner record has not been found yet. SettingsID repeats its lookup on
    /// every access until one is found.
    /// </summary>
    private Guid _settingsHeaderId = Guid.Empty;

    public PluginSettings(ContextManagement inPM)
    {
      this.SetPluginManager(inPM);
    }

    public ContextManagement PluginManager
    {
      get { return _pluginManager; }
    }

    private void SetPluginManager(ContextManagement value)
    {
      _pluginManager = value;
    }

    public string ProductName
    {
      get { return _productName; }
      set{ _productName = value; }
    }

    public List<string> ExcludedSettingNames
    {
      get { return _excludedName; }
      set{_excludedName = value; }
    }

    public List<string> IncludedSettingNames
    {
      get { return _includedName; }
      set { _includedName = value; }
    }

    public List<PluginSetting> Settings
    {
      get
      {
        // The list is assigned before loading so that the this.Settings call inside
        // LoadPluginSettings sees a non-null list and does not recurse.
        if(_settings == null)
        {
          _settings = new List<PluginSetting>();
          this.LoadPluginSettings();
        }
        return _settings;
      }
    }

    /// <summary>
    /// Gets the value of an individual secure OR unsecure setting as a string value.
    /// </summary>
    /// <param name="inSettingsName">The name of the setting to retrieve.</param>
    /// <returns>The string form of the setting value, or null if the settings name doen't exist.</returns>
    public string this[string inSettingsName]
    {
      get
      {
        try
        {
          // Names compare case-insensitively and the first match wins. Among names that differ
          // only in case, the earliest loaded record is returned.
          PluginSetting item = this.Settings.Where(rw => rw.Name.Equals(inSettingsName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (item != null)
          {
            this.PluginManager.Information(nameof(this.Settings), $"{inSettingsName} => {item.Value}");
            return item.Value;
          }
          else
            this.PluginManager.Information(nameof(this.Settings), $"{inSettingsName} => Not Found");
        }
        catch (Exception ex)
        {
          // Any failure, including one during the lazy load, is logged and produces a null result.
          this.PluginManager.Error(nameof(this.GetValue), ex);
        }
        return null;
      }
    }

    /// <summary>
    /// Gets the value of an individual secure OR unsecure setting in its strongly-typed form.
    /// </summary>
    /// <typeparam name="T">The type to return the value as.</typeparam>
    /// <param name="inSettingsName">The name of the setting to retrieve.</param>
    /// <param name="inDefaultValue">The value to return in the event the type conversion can't meet the requested value type.</param>
    /// <returns>The value of the setting in the specified type, or default(T) if the setting cannot be found.</returns>
    public T GetValue<T>(string inSettingsName, T inDefaultValue = default(T))
    {
      try
      {
        this.PluginManager.Information(nameof(this.GetValue), $"Retrieving '{inSettingsName}' as {typeof(T).FullName}");
        // For string the value is returned without conversion. A missing setting makes ToString on
        // null throw, and the outer catch then returns default(T), which is null rather than
        // inDefaultValue.
        if (typeof(T) == typeof(string))
        {
          this.PluginManager.Information(nameof(this.GetValue), "Typeof is String, assuming Database value is a string");
          return (T)(object)this[inSettingsName].ToString();
        }
        try
        {
          this.PluginManager.Information(nameof(this.GetValue), $"Setting value = {this[inSettingsName].ToString()}");
          // The stored text goes through the type's TypeDescriptor converter, e.g. "42" as int
          // gives 42 and "true" as bool gives true. Unparsable text or a missing setting lands in
          // the catch below and returns inDefaultValue.
          return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(this[inSettingsName].ToString());
        }
        catch
        {
          this.PluginManager.Information(nameof(this.GetValue), $"{inSettingsName}: Using default value passed in");
          return inDefaultValue;
        }
      }
      catch { }
      return default(T);
    }

    private void LoadPluginSettings()
    {
      this.PluginManager.Information(nameof(this.LoadPluginSettings), nameof(this.Query));
      // When called from Settings the list is already new and empty; Clear only matters if the
      // list already holds records.
      if(this._settings != null)
        this._settings.Clear();
      try
      {
        foreach (var item in this.PluginManager.Service.RetrieveMultiple(this.Query).Entities)
        {
          try
          {
            // Records are de-duplicated by Id against those already added in this load.
            if (this.Settings.Where(rw => rw.Id == item.Id).FirstOrDefault() == null)
            {
              // Reading alvoria_name by index throws when the record lacks that attribute. The
              // inner catch logs it and skips only that record. A missing value becomes an empty
              // string.
              PluginSetting setting = new PluginSetting
              {
                Id = item.Id,
                Name = item["alvoria_name"].ToString(),
                Value = (item.GetAttributeValue<string>("alvoria_value") ?? string.Empty).ToString(),
                Parent = this
              };

              this._settings.Add(setting);

              this.PluginManager.Information(nameof(this.LoadPluginSettings), $"Add New Setting : {setting.ToString()}");
            }
          }
          catch (Exception ex)
          { this.PluginManager.Error(nameof(this.LoadPluginSettings), ex); }
        }
      }
      catch (Exception ex)
      { this.PluginManager.Error(nameof(this.LoadPluginSettings), ex); }
    }

    public Guid SettingsID
    {
      get
      {
        // The owner must have a name equal to ProductName and referenced system "Backend". If
        // several match, the first one returned is used.
        if(this._settingsHeaderId == Guid.Empty)
        {
          this.PluginManager.Information(nameof(this.SettingsID), $"Fetching Settings for Backend: {this.ProductName}");
          var query = new QueryExpression("alvoria_settingowner")
          {
            ColumnSet = new ColumnSet("alvoria_settingownerid")
          };
          query.Criteria.AddCondition("alvoria_name", ConditionOperator.Equal, this.ProductName);
          query.Criteria.AddCondition("alvoria_referencedsystem", ConditionOperator.Equal, "Backend");
          var entities = this.PluginManager.Service.RetrieveMultiple(query);
          if(entities.Entities.Count > 0)
            this._settingsHeaderId = entities.Entities[0].Id;
          this.PluginManager.Information("Found origin record for Settings with ID: " + this._settingsHeaderId.ToString());
        }
        return this._settingsHeaderId;
      }
    }

    protected virtual QueryExpression Query
    {
      get 
      {
        this.PluginManager.Information(nameof(this.Query), nameof(this.LoadPluginSettings));
        QueryExpression query = new QueryExpression("alvoria_setting");
        // Errors here are logged and rethrown. The outer catch in LoadPluginSettings then logs
        // them again, and the settings list stays empty.
        try
        {
          query.ColumnSet = this.settingsColumns;

          FilterExpression filter = null;
          this.PluginManager.Information(nameof(this.Query), " Checking Basic Filter");
          // Each filter is added as a nested group, so the overridable base filter, the name
          // filter and the owner condition are combined with AND.
          filter = _queryFilter; if (filter != null) { this.PluginManager.Information(nameof(this.Query), "   Adding to query"); query.Criteria.AddFilter(filter); }
          filter = NameFilter; if (filter != null) { this.PluginManager.Information(nameof(this.Query), "   Adding to query"); query.Criteria.AddFilter(filter); }

          this.PluginManager.Information(nameof(this.Query), " Adding Name Filter");
          // If no owner record was found, this condition compares against Guid.Empty.
          query.Criteria.AddCondition("alvoria_settingownerid", ConditionOperator.Equal, this.SettingsID);
          this.PluginManager.Information(nameof(this.Query), " Done Adding Filters");
        }
        catch(Exception ex)
        { this.PluginManager.Error(nameof(this.Query), ex); throw; }
        return query;
      }
    }
    protected virtual FilterExpression NameFilter
    {
      get
      {
        PluginManager.Information(nameof(this.NameFilter), nameof(this._queryFilter));
        // The filter starts as Or for the included-name case. Excluded names become NotEqual
        // conditions, or NotLike when they contain %, and the operator is switched to And. For
        // example, ["Debug%","Temp"] gives name not like 'Debug%' and name != 'Temp'.
        FilterExpression filter = new FilterExpression(LogicalOperator.Or);

        foreach (string itemExc in this.ExcludedSettingNames ?? new List<string>())
        {
          PluginManager.Information(nameof(this.NameFilter), $"Adding Excluded-Name Filter[{(itemExc.Contains("%") ? ConditionOperator.NotLike : ConditionOperator.NotEqual)}]; {itemExc}");
          filter.AddCondition("alvoria_name", itemExc.Contains("%") ? ConditionOperator.NotLike : ConditionOperator.NotEqual, itemExc);
        }

        if (filter.Conditions.Count > 0)
        {
          filter.FilterOperator = LogicalOperator.And;
          return filter;
        }

        // Reached only when there are no exclusions. Included names become Equal or Like
        // conditions joined by OR, so ["A","B%"] matches A or any name starting with B.
        foreach (string itemInc in this.IncludedSettingNames ?? new List<string>())
        {
          PluginManager.Information(nameof(this.NameFilter), $"Adding Included-Name Filter[{(itemInc.Contains("%") ? ConditionOperator.Like : ConditionOperator.Equal)}]; {itemInc}");
          filter.AddCondition("alvoria_name", itemInc.Contains("%") ? ConditionOperator.Like : ConditionOperator.Equal, itemInc);
        }
          
        if (filter.Conditions.Count > 0)
          return filter;
         
        // With both lists empty, no name filter is added and every setting of the owner is loaded.
        PluginManager.Information(nameof(this.NameFilter), $"NULL FILTER");
        return null;
      }
    }
    /// <summary>
    /// Returns null here. A subclass can override it to supply an extra filter, which the query
    /// ANDs with the others.
    /// </summary>
    protected virtual FilterExpression _queryFilter
    {
      get { return null; }
    }
    
    /// <summary>
    /// Reading this triggers the lazy load of the settings.
    /// </summary>
    public bool HasSettings
    {
      get { return this.Settings.Count > 0; }
    }
  }
}

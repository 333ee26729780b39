using Microsoft.Xrm.Sdk;
using System;

namespace Storage.CrmDataProvider.PluginBase
{
    /// <summary>
    /// Plugin single settingh class
    /// </summary>
    public class PluginSetting
    {

        private string _settingName;
        private string _settingValue;
        private PluginSettings _parent;
        /// <summary>
        /// Guid.Empty marks a setting not yet stored; Update creates the row and records its new
        /// id.
        /// </summary>
        private Guid _settingId = Guid.Empty;

        /// <summary>
        /// Basic constructor
        /// </summary>
        public PluginSetting()
        {
        }

        /// <summary>
        /// Name of the setting
        /// </summary>
        public string Name { get => _settingName; set => _settingName = value; }
        /// <summary>
        /// String value of the setting
        /// </summary>
        public string Value { get => _settingValue; set => _settingValue = value; }

        /// <summary>
        /// CRM Unit ID of this setting
        /// </summary>
        public Guid Id { get => _settingId; set => _settingId = value; }
        /// <summary>
        /// Reference to Parent PluginSettings
        /// </summary>
        public PluginSettings Parent { get => _parent; set => _parent = value; }

        /// <summary>
        /// Object -> String cast
        /// </summary>
        public override string ToString()
        {
            // Values over 40 characters are cut to their first 40 for display; a null value prints
            // as empty.
            if ((this.Value?.Length ?? 0) > 40)
                return this.Name + " => " + this.Value.Substring(0, 40);

            return this.Name + " => " + this.Value;
        }

        /// <summary>
        /// Inserts or Updates individual Plugin Config Entry on the CRM
        /// </summary>
        public bool Update()
        {
            // Every failure, including service errors, returns false rather than throwing.
            try
            {
                // Saving or Updating configuration at CRM
                if (Parent == null) return false;

                // Checking if it's a valid entity
                if (Parent.SettingsID == Guid.Empty) return false;

                Entity dbRow = null;

                if (Id == Guid.Empty)
                {
                    // new entity
                    // Creating new Entity for configuration
                    dbRow = new Entity("alvoria_setting");
                    // Attributes.Add throws on duplicate keys; a new Entity has none, so these
                    // adds are safe only on this path.
                    dbRow.Attributes.Add("alvoria_name", Name);
                    dbRow.Attributes.Add("alvoria_settingownerid", new EntityReference("alvoria_settingowner", Parent.SettingsID));
                    dbRow.Attributes.Add("alvoria_value", Value);

                    // Saving
                    Id = Parent.PluginManager.Service.Create(dbRow);
                }
                else
                {
                    // Retrieving existing configuration entity
                    dbRow = Parent.PluginManager.Service.Retrieve("alvoria_setting", Id, this.Parent.settingsColumns);
                    // The retrieved row may already hold alvoria_value, so the value is set, not added.
                    dbRow["alvoria_value"] = Value;

                    Parent.PluginManager.Service.Update(dbRow);
                }
                    
                // True only after the Create or Update call has returned.
                return true; // ok
            }
            catch (Exception ex)
            {
                // fail: the cause goes to the log
                Parent?.PluginManager?.Error(nameof(this.Update), ex);
            }

            return false;
        }
    }
}

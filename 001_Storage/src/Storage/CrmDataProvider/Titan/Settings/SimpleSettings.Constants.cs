namespace Storage.CrmDataProvider.Titan.Settings
{
    public partial class SimpleSettings
    {
        // The product record is the alvoria_setting record that GetAttributes queries with the same
        // conditions. The value record's entity and its lookup, product-name and run-on-server
        // attributes are named nowhere in the repository, so they stay empty.
        private const string entityName_settings = alvoria_setting.EntityLogicalName;
        private const string field_id = "alvoria_settingid";
        private const string field_name = alvoria_setting.Fields.alvoria_name;
        private const string field_producttype = alvoria_setting.Fields.alvoria_productType;
        private const string field_createdon = "createdon";
        private const string entityName_settingsvalue = "";
        private const string field_settings = "";
        private const string field_settingsname = "";
        private const string field_value = "alvoria_value";
        private const string field_runonserver = "";

        private static class alvoria_setting
        {
            internal const string EntityLogicalName = "alvoria_setting";
            internal static class Fields
            {
                internal const string alvoria_name = "alvoria_name";
                internal const string alvoria_productType = "alvoria_producttype";
                internal const string alvoria_TenantID = "alvoria_tenantid";
            }
        }

        /// <summary>
        /// Setting names; the name is the enum member's text.
        /// </summary>
        internal enum eSettings { GraphTenantId, MSGraphLicenseSKUCache }

        /// <summary>
        /// The calling method's debug name: its MethodName attribute, else its own name.
        /// </summary>
        private static string _methodName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                var method = new System.Diagnostics.StackFrame(1).GetMethod();
                return ((PerfectCoding.MethodName)System.Attribute.GetCustomAttribute(method, typeof(PerfectCoding.MethodName)))?.Name ?? method.Name;
            }
        }
    }
}

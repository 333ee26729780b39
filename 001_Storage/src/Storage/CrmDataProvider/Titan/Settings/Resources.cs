// Stand-in for the resources of the settings classes (entity, attribute and text names). The resource
// file is not in the repository and no plain file reveals its values, so every value comes out empty.

namespace PFC.Lib.Properties
{
    /// <summary>
    /// A static class of read-only string properties for the settings classes. Each getter is
    /// expression-bodied, so nothing is stored: every read evaluates the body again and returns the
    /// same string.Empty instance.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// string.Empty is never null, so a caller can call Length, Equals or string concatenation
        /// on any of these properties without a null check.
        /// </summary>
        internal static string ALST_SETTINGS_ID => string.Empty;
        internal static string ATSV_CONFIGURATIONS_BACKUP => string.Empty;
        internal static string ATSV_CONFIGURATIONS_CONFIGFILE => string.Empty;
        internal static string ATSV_CONFIGURATIONS_CONFIGFILE_NAME => string.Empty;
        internal static string ATSV_CONFIGURATIONS_DETAILKEY => string.Empty;
        internal static string ATSV_CONFIGURATIONS_DETAILVALUE => string.Empty;
        internal static string ATSV_CONFIGURATIONS_DISABLECLIENTCACHE => string.Empty;
        internal static string ATSV_CONFIGURATIONS_ID => string.Empty;
        internal static string ATSV_CONFIGURATIONS_NAME => string.Empty;
        internal static string ATSV_CONFIGURATIONS_PRODUCTTYPE => string.Empty;
        internal static string ATSV_CONFIGURATIONS_PRODUCT_CRNT_VERSION => string.Empty;
        internal static string ATSV_CONFIGURATIONS_PRODUCT_SETTINGSID => string.Empty;
        internal static string ATSV_CONFIGURATIONS_PRODUCT_SVD_VERSION => string.Empty;
        /// <summary>
        /// These names are used as they stand; nothing here ties one property to another, so any
        /// member can be read on its own and in any order.
        /// </summary>
        internal static string ATSV_CONFIGURATIONS_SPLIT_HEAD => string.Empty;
        internal static string ATSV_CONFIGURATIONS_SPLIT_INDEX => string.Empty;
        internal static string ATSV_SETTINGS_CONTENT_TYPEDROP => string.Empty;
        internal static string ATSV_SETTINGS_PRODUCT => string.Empty;
        internal static string ATSV_SETTINGS_SETTINGSNAME => string.Empty;
        internal static string ATSV_SETTINGS_SUBSCRIPTION_NUM => string.Empty;
        internal static string DefaultNameForConfigFile => string.Empty;
        internal static string ELTS_ALL_SETTINGS => string.Empty;
        internal static string ELTS_CONFIGURATIONS => string.Empty;
        internal static string ELTS_PRIVATESETTINGS => string.Empty;
        internal static string ELTS_SETTINGS_SPLIT => string.Empty;
    }
}

namespace Storage.CrmDataProvider.Properties
{
    /// <summary>
    /// A second class named Resources, in another namespace. A file that imports both
    /// PFC.Lib.Properties and Storage.CrmDataProvider.Properties must qualify the name, or the
    /// compiler reports the reference as ambiguous.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Like the members above, this getter returns string.Empty on every read.
        /// </summary>
        internal static string General_NoProductLicensed => string.Empty;
    }
}

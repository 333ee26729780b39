/*
 * Loads, caches and writes product settings kept in CRM. A settings record, found by product
 * display name and content type and optionally a "Backup" twin, owns many key/value detail
 * records. Those detail records are read into SettingsCache and looked up by their pfc_detailkey.
 * Static finders query settings records under one shared lock and build instances, reusing those
 * held in the connection's LocalCachedSettings; each constructor finds or creates its record and
 * then loads its detail records. GetValue and SetValue combine cache lookups, direct CRM queries
 * and a split scheme that stores long values as numbered parts, while separate helpers handle
 * temporary values and uploaded configuration-file backups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Storage.CrmDataProvider.Licensing;
using Storage.CrmDataProvider.Properties;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using Storage.CrmDataProvider.ADAL.Server2Server;
using Debugger = Storage.CrmDataProvider.PerfectCoding;
using static Storage.CrmDataProvider.PerfectCoding.Debugger;

namespace Storage.CrmDataProvider.Titan.Settings
{
    /// <summary>
    /// The constructor fills instance state in a fixed order: connection, backup flag, product and
    /// type, then InitOrCreateSettings. Most members rely on settingsEntityKey and
    /// ParsedConnection, and an instance from GetTestRecord has neither.
    /// </summary>
    [Serializable]
    public class SettingsEntity
    {
        //static lock for retrieve settings method
        private static object retrieveSettingsLock = new object();

        /// <summary>
        /// Maps each product to the relative folder of its version assemblies. It has the same
        /// eleven keys as ProductLicenseNames, and looking up any other product through the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<eProduct, string>
            ProductVersionAssembliesRelativeLocation = new Dictionary<eProduct, string>()
            {
                {eProduct.ActivityTools, @"EmailSignature\Client"},
                {eProduct.AttachmentExtractor, @"AttachmentExtractor\Client"},
                {eProduct.AutoMerge, @"Automerge\Client"},
                {eProduct.DataCompression, @"DataCompression\Server"},
                {eProduct.DocumentsCorePack, @"WordMailMerge\Client\Merged"},
                {eProduct.GroupCalendar, @"GroupCalendar"},
                {eProduct.PowerSearch, @"PowerSearch\Client"},
                {eProduct.SmartBar, @"RecordCounter"},
                {eProduct.TelephoneIntegration, @"Plugins\TAPI"},
                {eProduct.StorageExplorer, @"StorageExplorer\Server"},
                {eProduct.FileBrowser, @"FileBrowser\Server\ALVORIA.CrmDataProvider.Plugins"}
            };

        /// <summary>
        /// Client-side counterpart that holds only two products. For any other product use
        /// ContainsKey or TryGetValue, because the indexer throws for a missing key.
        /// </summary>
        public static readonly Dictionary<eProduct, string>
            ClientProductVersionAssembliesRelativeLocation = new Dictionary<eProduct, string>()
            {
                {eProduct.DocumentsCorePack, @"WordMailMerge\Client\Merged"},
                {eProduct.TelephoneIntegration, @"TAPI\Client"}
            };

        /// <summary>
        /// Maps each product to its license name enum, covering the same eleven products as
        /// ProductVersionAssembliesRelativeLocation.
        /// </summary>
        public static readonly Dictionary<eProduct, eLicenseNames> ProductLicenseNames =
            new Dictionary<eProduct, eLicenseNames>()
            {
                {eProduct.ActivityTools, eLicenseNames.EmailSignatureThree},
                {eProduct.AttachmentExtractor, eLicenseNames.AttachmentExtractorFive},
                {eProduct.AutoMerge, eLicenseNames.AutoMergeThree},
                {eProduct.DataCompression, eLicenseNames.DataCompressionSeven},
                {eProduct.DocumentsCorePack, eLicenseNames.WordMailMergeThree},
                {eProduct.GroupCalendar, eLicenseNames.GroupCalendarThree},
                {eProduct.PowerSearch, eLicenseNames.PowerSearchThree},
                {eProduct.SmartBar, eLicenseNames.RecordCounterFive},
                {eProduct.TelephoneIntegration, eLicenseNames.TAPIThree},
                {eProduct.StorageExplorer, eLicenseNames.StorageExplorerNine},
                {eProduct.FileBrowser, eLicenseNames.FileBrowserNine}
            };

        #region Private properties

        /// <summary>
        ///     property holding all_settings
        /// </summary>
        private eProduct product;

        /// <summary>
        ///     property holding settings_type
        /// </summary>
        private eProductType productType;

        /// <summary>
        /// Holds the detail records of this settings record as ReadSettingsData last read them.
        /// Lookups match on the "pfc_detailkey" attribute. SetValue, DeleteValue and
        /// GetSettingsValueEntity add or remove single entries, while Refresh replaces the whole
        /// collection.
        /// </summary>
        private EntityCollection settingsCache = new EntityCollection();

        /// <summary>
        ///     property holding settings_ID
        /// </summary>
        private Guid settingsEntityKey;

        /// <summary>
        ///     Identifier indicating if the setting is a backup
        /// </summary>
        private bool isBackupSettings;

        /// <summary>
        ///     property holding all_connection
        /// </summary>
        private ManagedConnection managedConnection;

        /// <summary>
        ///     is set to true when we are working on splitted settings
        /// </summary>
        private bool setValueSplitActive;

        /// <summary>
        /// Re-entry guard for GetLargeValue. Each part is read through GetValue_Internal, which
        /// could otherwise start reassembling that part as a split value of its own; while this is
        /// set, the nested GetLargeValue returns an empty string at once.
        /// </summary>
        private bool getValueSplitActive;

        // currently processed desired configurations in the CRM backed configurations
        private List<string> _desiredAttributes;

        /// <summary>
        /// Debugger taken from the connection in the constructor. Every method prefers it over
        /// asking UserDebugger for a new one, and fetches either only while
        /// Debugger.Debugger.DebuggingIsActive is true.
        /// </summary>
        internal Debugger.IDebugger _localCachedDebugger;

        /// <summary>
        /// CrmBackedConfigurations fills this on first read. ResetCrmBackedConfigurations and a
        /// successful upload set it back to null, so the next read queries CRM again.
        /// </summary>
        private List<Entity> _crmBackedConfigurations;

        /// <summary>
        ///     property holding splitThreshold
        /// </summary>
        private int settingsSplitThreshold = 100000;

        /// <summary>
        ///     Variable that holds the Crm Entity attributes for this SettingsEntity
        /// </summary>
        private readonly Dictionary<string, object> entityAttributes = new Dictionary<string, object>();

        /// <summary>
        /// Starts as the no-license resource text. InitOrCreateSettings replaces it only when a
        /// loaded record carries a subscription number of 1 or more.
        /// </summary>
        private string _subscriptionNumber = Resources.General_NoProductLicensed;

        #endregion

        /// <summary>
        /// Both internal constructors chain here, and GetTestRecord uses it on its own. That leaves
        /// no connection, an empty key and an empty cache, so any member that reaches
        /// ParsedConnection has no connection to use.
        /// </summary>
        private SettingsEntity(bool ignoreCacheFlagForCaching = false)
        {
            IgnoreCacheFlagForCaching = ignoreCacheFlagForCaching;
            DisableSplitSettings = false;
        }

        /// <summary>
        ///     constructor
        /// </summary>
        /// <param name="theProduct">product identifier</param>
        /// <param name="theProductType">product type</param>
        /// <param name="connection">this objects managed connection</param>
        internal SettingsEntity(eProduct theProduct, eProductType theProductType, ManagedConnection connection,
            bool isBackup, bool ignoreCacheFlagForCaching = false,
            List<string> desiredAttributes = null)
            : this(theProduct, theProductType, connection, isBackup, null,
                ignoreCacheFlagForCaching, desiredAttributes)
        {
        }

        /// <summary>
        ///     constructor
        /// </summary>
        /// <param name="theProduct">product identifier</param>
        /// <param name="theProductType">product type</param>
        /// <param name="connection">this objects managed connection</param>
        /// <param name="orgName">the organization display name</param>
        [Debugger.MethodName("SettingsEntity")]
        internal SettingsEntity(eProduct theProduct, eProductType theProductType, ManagedConnection connection,
            bool isBackup, string orgName, bool ignoreCacheFlagForCaching = false,
            List<string> desiredAttributes = null, Entity presetEntity = null)
            : this(ignoreCacheFlagForCaching)
        {
            // persist
            _desiredAttributes = desiredAttributes;

            // init
            _localCachedDebugger = connection.localDebugger;
            // The debugger stays null unless debugging is active, so every debugger call below is
            // skipped otherwise. connection.localDebugger is read above, outside the try, so a
            // null connection throws out of the constructor instead of being suppressed.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger ?? UserDebugger.GetDebugger("SettingsEntity.SettingsEntity",
                               null);

            // start
            try
            {
                // start debugging
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Method started");
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Parameters received");

                // set the connection
                SetConnection(connection);

                // mark as backup settings
                SetBackupSettings(isBackup);

                // set members
                Product = theProduct;
                // Product and ProductType must be set before InitOrCreateSettings, which builds
                // its query and any new record from them. The connection has to be set even
                // earlier, because every CRM call goes through ParsedConnection.
                ProductType = theProductType;

                // initialize or create settings entity
                this.InitOrCreateSettings(orgName, _desiredAttributes, presetEntity);

                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Method finished");

                #endregion
            }
            catch (Exception ex)
            {
                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger.Error(ex);
                    // Logs the whole chain of inner exceptions, from the outermost to the
                    // innermost.
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                        debugger.InnerError(exInner);
                }

                #endregion

                // LastException is recorded on the debugger, and that debugger exists only while
                // debugging is active.
                if (debugger != null)
                    debugger.LastException = ex;

                // Unless ThrowOnException is set, the failure is swallowed and the partly
                // initialized instance is returned to the caller, with LoadedSuccessfully left as
                // it was when the error occurred.
                if (Debugger.Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Suppressing exception during initialization of the object");
            }
            finally
            {
                #region Debugging

                // Runs whether initialization finished or failed.
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.StopMemberDebugging();

                #endregion
            }
        }

        //Gets the underlying managed connection
        public ManagedConnection ParsedConnection
        {
            get { return managedConnection; }
        }

        /// <summary>
        ///     Set the connection for this entity
        /// </summary>
        /// <param name="connection"></param>
        private void SetConnection(ManagedConnection connection)
        {
            managedConnection = connection;
        }

        /// <summary>
        /// True only when InitOrCreateSettings had to create a new settings record in CRM.
        /// </summary>
        public bool NewSettingsEntityCreated { get; set; }

        /// <summary>
        /// True once the record was found or created and, for a found record, its detail records
        /// were read. It stays false when a client connection without an org name finds no record.
        /// </summary>
        public bool LoadedSuccessfully { get; set; }

        /// <summary>
        /// When true, ReadSettingsData loads only detail records whose disable-client-cache field
        /// is true, and GetValue skips its direct CRM fallback. Cached instances are reused only by
        /// callers that ask for the same flag.
        /// </summary>
        public bool IgnoreCacheFlagForCaching { get; set; }

        /// <summary>
        /// When true, split values are never reassembled by the GetValue overloads and
        /// GetSecureValue that take no explicit split flag.
        /// </summary>
        public bool DisableSplitSettings { get; set; }

        /// <summary>
        ///     The current threshold beyond which settings will be split
        /// </summary>
        public int SettingsSplitThreshold
        {
            // Counted in characters of the string value. Reading a split value does not use this
            // threshold, because the part count is stored in the first part, so changing it
            // affects only later writes.
            get { return settingsSplitThreshold; }
            set { settingsSplitThreshold = value; }
        }

        public static SettingsEntity GetTestRecord()
        {
            // Builds an instance without a connection or any CRM access, for code that needs an
            // object but no settings record.
            return new SettingsEntity();
        }

        /// <summary>
        ///     gets the setting's backup
        /// </summary>
        /// <returns></returns>
        internal bool IsBackupSettings()
        {
            return isBackupSettings;
        }

        /// <summary>
        ///     Sets the settings that the entry is a backup
        /// </summary>
        internal void SetBackupSettings(bool isBackup)
        {
            // Must be set before InitOrCreateSettings, which appends "Backup" to the settings name
            // it searches for or creates when this is true.
            isBackupSettings = isBackup;
        }

        /// <summary>
        ///     entity key
        /// </summary>
        public Guid SettingsEntityKey
        {
            // Id of the CRM settings record. It scopes every detail-record query and every new
            // detail record, and stays Guid.Empty until InitOrCreateSettings finds or creates the
            // record.
            get { return settingsEntityKey; }
        }

        /// <summary>
        ///     Entity Collection for caching settings
        /// </summary>
        public EntityCollection SettingsCache
        {
            get { return settingsCache; }
            // Assigning a collection changes what GetValue, GetKeys, GetValues and DeleteValue
            // see. Assigning null makes those cache lookups throw NullReferenceException.
            set { settingsCache = value; }
        }

        /// <summary>
        ///     this product's key
        /// </summary>
        public string ProductKey
        {
            get
            {
                // Re-queries the "verify.string" detail record without the disable-client-cache
                // filter and adds it to the cache, so the GetValue that follows sees the current
                // CRM value. A missing or ambiguous record leaves the key out of the cache.
                RefreshUnsplitKey("verify.string");
                var val = GetValue("verify.string");
                // A missing, null or empty value reads as the literal "invalid", so callers never
                // get null or an empty string here.
                if (val == null || val == string.Empty)
                    return "invalid";
                return val;
            }
        }

        /// <summary>
        ///     Sets a product type
        /// </summary>
        public eProductType ProductType
        {
            get { return productType; }
            set { productType = value; }
        }

        /// <summary>
        ///     sets a product
        /// </summary>
        public eProduct Product
        {
            get { return product; }
            set { product = value; }
        }

        public bool ContainsKey(string inKey)
        {
            try
            {
                // Keys are stored lower-cased, so the check ignores case. A null key throws inside
                // the try, and the method reports false.
                return entityAttributes.ContainsKey(inKey.ToLower());
            }
            catch
            {
            }
            return false;
        }

        public T GetAttribute<T>(string inAttributeName, T inDefaultValue = default(T))
        {
            // Returns inDefaultValue when the attribute is absent or its stored object cannot be
            // cast to T. The cast is a plain unboxing or reference cast, so no conversion happens;
            // for example, an int stored value read as long falls back to the default.
            if (ContainsKey(inAttributeName))
                try
                {
                    return (T) this[inAttributeName];
                }
                catch
                {
                }
            return inDefaultValue;
        }

        /// <summary>
        ///     Accesses the entity attribute
        /// </summary>
        public object this[string inEntityAttribute]
        {
            get
            {
                // A null or empty name reads as null, and so does a name that is not present in
                // entityAttributes.
                if (!string.IsNullOrEmpty(inEntityAttribute))
                {
                    if (entityAttributes.ContainsKey(inEntityAttribute.ToLower()))
                        return entityAttributes[inEntityAttribute.ToLower()];
                    return null;
                }
                return null;
            }
            set
            {
                // The setter ignores empty names. For any other name it changes both the local
                // dictionary and the CRM settings record.
                if (!string.IsNullOrEmpty(inEntityAttribute))
                {
                    string inKey = inEntityAttribute.ToLower();

                    // set or delete
                    if (value != null)
                    {
                        if (entityAttributes.ContainsKey(inKey))
                            entityAttributes[inKey] = value;
                        else
                            entityAttributes.Add(inKey, value);
                    }
                    else
                    {
                        // Remove the key
                        if (entityAttributes.ContainsKey(inKey))
                            entityAttributes.Remove(inKey);
                    }

                    // Update Crm
                    var _ourQuery = new QueryExpression(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS);
                    // Re-reads only this one attribute of the settings record, so the retrieved
                    // entity carries just this column and the Update below writes only this
                    // attribute.
                    _ourQuery.Criteria.AddCondition(PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                        ConditionOperator.Equal, SettingsEntityKey);
                    _ourQuery.ColumnSet = new ColumnSet(inKey);
                    EntityCollection _ourEc = ParsedConnection.CrmCommunicator.RetrieveMultiple(_ourQuery);

                    // Retrieved
                    if (_ourEc.Entities.Count == 1)
                    {
                        // Set the attribute
                        if (_ourEc[0].Contains(inKey))
                        {
                            // An attribute already present on the record is overwritten, even with
                            // null, which clears it in CRM.
                            _ourEc[0][inKey] = value;
                            ParsedConnection.CrmCommunicator.Update(_ourEc[0]);
                        }
                            // add the attribute
                        else if (value != null)
                        {
                            // An absent attribute is added only for a non-null value, so setting
                            // null on an absent attribute sends nothing. When the query does not
                            // return exactly one record, CRM is not updated and only the local
                            // dictionary reflects the change.
                            _ourEc[0].Attributes.Add(inKey, value);
                            ParsedConnection.CrmCommunicator.Update(_ourEc[0]);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     retrieve or create the settings record
        /// </summary>
        /// <param name="orgName"></param>
        [Debugger.MethodName("InitOrCreateSettings")]
        private void InitOrCreateSettings(string orgName, List<string> desiredAttributes, Entity presetEntity)
        {
            // Finds the settings record by name and content type unless presetEntity is given, and
            // creates one when none exists and the connection allows it. It then loads the
            // record's attributes, subscription number and detail records. Exceptions are logged
            // and swallowed unless ThrowOnException is set.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.InitOrCreateSettings", null);

            try
            {
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Method started");

                // retrieve by supplied org name
                if (presetEntity == null)
                {
                    if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                        debugger.Information("No Settings record supplied");

                    #region Query

                    // The name condition uses the eProductDisplayName member with the same numeric
                    // value as Product, not the eProduct name. A backup instance appends "Backup",
                    // so a display name X is searched as "XBackup".
                    var query =
                        new QueryExpression(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS);
                    var _filter =
                        query.Criteria.AddFilter(LogicalOperator.And);
                    // Only these columns are requested, so entityAttributes below is filled from
                    // these fields only and not from the whole record.
                    query.ColumnSet = new ColumnSet(
                        PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                        PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                        PFC.Lib.Properties.Resources.ATSV_SETTINGS_PRODUCT,
                        PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                        PFC.Lib.Properties.Resources.ATSV_SETTINGS_SUBSCRIPTION_NUM);
                    if (IsBackupSettings())
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                            ConditionOperator.Equal,
                            ((eProductDisplayName) Product).ToString() + "Backup");
                    else
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                            ConditionOperator.Equal, ((eProductDisplayName) Product).ToString());
                    _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                        ConditionOperator.Equal, ProductType.ToString());

                    #endregion

                    if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                        debugger.Information("Querying settings from CRM");

                    var _settings = ParsedConnection.CrmCommunicator.RetrieveMultiple(query);
                    // When several records match, the first one returned is used; no ordering is
                    // requested.
                    if (_settings.Entities.Count > 0)
                        presetEntity = _settings.Entities[0];
                    else
                    {
                        // A client-type connection without an org name never creates a record. The
                        // instance is left unloaded with an empty key.
                        if (string.IsNullOrEmpty(orgName) && ParsedConnection.ProductType == eProductType.client)
                        {
                            if (debugger != null)
                                debugger.Information("Will not create settings. Client.");

                            LoadedSuccessfully = false;
                            NewSettingsEntityCreated = false;

                            return; // Failed
                        }

                        // Create the entity if it doesn't exist
                        var newSettingsData = new Entity(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS);
                        // The new record gets only a name and a content type. Its subscription
                        // number is not set, so SubscriptionNumber keeps the no-license default.
                        if (!IsBackupSettings())
                            newSettingsData.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                                ((eProductDisplayName) Product).ToString());
                        else
                            newSettingsData.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                                ((eProductDisplayName) Product) + "Backup");
                        newSettingsData.Attributes.Add(
                            PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                            ProductType.ToString());
                        // Create returns the new record's id, which becomes the key for all
                        // detail-record work. entityAttributes stays empty on this path.
                        settingsEntityKey = ParsedConnection.CrmCommunicator.Create(newSettingsData);
                        NewSettingsEntityCreated = true;

                        // Successful
                        LoadedSuccessfully = true;

                        // Ensure the first one that comes back from cached settings is loaded
                        SettingsCache = new EntityCollection();
                    }
                }
                // Both a record found by the query and one passed in by GetSettingsEntities end up
                // here. A newly created record does not, because presetEntity is still null for
                // it.
                if (presetEntity != null)
                {
                    // Init the Entities dictionary
                    entityAttributes.Clear();
                    // Attribute names are lower-cased so that the indexer and ContainsKey can
                    // match them case-insensitively.
                    foreach (var entityAttribute in presetEntity.Attributes)
                        entityAttributes.Add(entityAttribute.Key.ToLower(), entityAttribute.Value);

                    // Set the attributes
                    NewSettingsEntityCreated = false;
                    // Held false until the reads below complete, and it stays false when an
                    // exception escapes them.
                    LoadedSuccessfully = false;
                    settingsEntityKey = presetEntity.Id;

                    // _subscriptionNumber
                    try
                    {
                        // GetAttributeValue<int> returns 0 for a missing attribute, so a record
                        // with no subscription number and one with 0 or a negative number both map
                        // to the no-license text. A value of another type throws here and is
                        // ignored, which keeps the previous text.
                        var sn = presetEntity.GetAttributeValue<int>(
                            PFC.Lib.Properties.Resources.
                                ATSV_SETTINGS_SUBSCRIPTION_NUM);
                        if (sn < 1)
                            _subscriptionNumber = Resources.General_NoProductLicensed;
                        else
                            _subscriptionNumber = sn.ToString();
                    }
                    catch
                    {
                    }

                    if (string.IsNullOrWhiteSpace(SubscriptionNumber))
                        _subscriptionNumber = Resources.General_NoProductLicensed;

                    // Get the data from the results
                    ReadSettingsData(orgName, desiredAttributes);

                    // Successful
                    LoadedSuccessfully = true;
                }

                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Method finished");

                #endregion
            }
            catch (Exception ex)
            {
                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                        debugger.InnerError(exInner);
                }

                #endregion

                if (debugger != null)
                    debugger.LastException = ex;

                // Rethrowing here lets the constructor's own handler log the exception again.
                // Without ThrowOnException the constructor returns normally, with
                // LoadedSuccessfully as set so far.
                if (Debugger.Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Suppressing exception during initialization of the object");
            }
            finally
            {
                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.StopMemberDebugging();

                #endregion
            }
        }

        /// <summary>
        ///     Gets subscription number
        /// </summary>
        public string SubscriptionNumber
        {
            get { return _subscriptionNumber; }
        }

        /// <summary>
        /// Changes only this instance's text; nothing is written to CRM.
        /// </summary>
        internal void SetSubscriptionNumber(string value)
        {
            _subscriptionNumber = value;
        }

        /// <summary>
        ///     resets the Crm backed configurations list
        /// </summary>
        public void ResetCrmBackedConfigurations()
        {
            // The next read of CrmBackedConfigurations queries CRM again.
            _crmBackedConfigurations = null;
        }

        /// <summary>
        ///     gets the Crm backed configurations list
        /// </summary>
        public List<Entity> CrmBackedConfigurations
        {
            get
            {
                // Queried once and then served from _crmBackedConfigurations, even if CRM changes
                // in the meantime, until ResetCrmBackedConfigurations is called.
                if (_crmBackedConfigurations == null)
                {
                    var query = new QueryExpression(PFC.Lib.Properties.Resources.ELTS_CONFIGURATIONS);
                    query.ColumnSet = new ColumnSet(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_NAME,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_CONFIGFILE,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_CONFIGFILE_NAME,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCTTYPE,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_BACKUP,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_CRNT_VERSION,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_SVD_VERSION);
                    // Sorted newest first by createdon, so index 0 is the latest backup.
                    query.Orders.Add(new OrderExpression(
                        "createdon", OrderType.Descending));
                    query.Criteria.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_SETTINGSID,
                        ConditionOperator.Equal, settingsEntityKey);
                    // Only configuration records whose saved version starts with "Backup v" count.
                    // UploadCrmBackedConfiguration writes that prefix, so version 2.1 is stored as
                    // "Backup v2.1".
                    query.Criteria.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_SVD_VERSION,
                        ConditionOperator.BeginsWith, "Backup v");
                    var ec = ParsedConnection.CrmCommunicator.RetrieveMultiple(query);
                    _crmBackedConfigurations = new List<Entity>(ec.Entities.ToArray());
                }
                return _crmBackedConfigurations;
            }
        }

        /// <summary>
        ///     Gets the latest saved configuration
        /// </summary>
        public bool GetLatestCrmBackedConfiguration(string inSaveAs)
        {
            // Writes the newest backed-up configuration, base64-decoded, to inSaveAs and returns
            // true. Returns false when there is none.
            var success = false;

            // Deleting first means a false result never leaves an older file at the path.
            if (File.Exists(inSaveAs))
                File.Delete(inSaveAs);

            // An empty list may be a stale cached result, so it is dropped and the next Count
            // queries CRM once more.
            if (CrmBackedConfigurations.Count == 0)
                ResetCrmBackedConfigurations();

            if (CrmBackedConfigurations.Count > 0)
            {
                // Reads the "pfc_configfile" attribute by its literal name. A record without it
                // throws KeyNotFoundException out of this method, and text that is not valid
                // base64 throws FormatException.
                var plain = Convert.FromBase64String(CrmBackedConfigurations[0].Attributes["pfc_configfile"].ToString());

                var fileStream = File.Create(inSaveAs);
                fileStream.Write(plain, 0, plain.Length);
                fileStream.Close();

                success = true;
            }

            return success;
        }

        /// <summary>
        ///     Uploads into CRM
        /// </summary>
        public bool UploadCrmBackedConfiguration(string inSavedAs, string inVersion)
        {
            #region Debugging

            // Reads inSavedAs in full, base64-encodes it and creates a configuration record linked
            // to this settings record. The record is marked as a backup, with saved version
            // "Backup v" plus inVersion, so CrmBackedConfigurations picks it up.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.UploadCrmBackedConfiguration",
                               null);

            #endregion


            if (File.Exists(inSavedAs))
            {
                // Opened read-only and closed in the finally block below on every path, including
                // the early return of true.
                var infile = File.Open(inSavedAs, FileMode.Open, FileAccess.Read);
                try
                {
                    // Read
                    var plain = new byte[infile.Length];
                    // The whole file goes into one buffer, so its length must fit in an int.
                    infile.Read(plain, 0, (int) infile.Length);

                    // prepare
                    var cfg = new Entity();
                    cfg.LogicalName = PFC.Lib.Properties.Resources.ELTS_CONFIGURATIONS;
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_BACKUP, true);
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_CONFIGFILE_NAME,
                        PFC.Lib.Properties.Resources.DefaultNameForConfigFile);
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_SVD_VERSION,
                        "Backup v" + inVersion);
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCTTYPE, "Automatic");
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_CONFIGFILE,
                        Convert.ToBase64String(plain));
                    // The settings id is stored as a reference to the settings record in the same
                    // field that CrmBackedConfigurations filters on.
                    cfg.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_PRODUCT_SETTINGSID,
                        new EntityReference(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS, settingsEntityKey));

                    // upload
                    var req = new CreateRequest {Target = cfg};
                    try
                    {
                        #region Debugging

                        if (debugger != null)
                            debugger.Information("Uploading into CRM...");

                        #endregion


                        // The response is not read; success means only that Execute returned
                        // without an exception.
                        var resp = (CreateResponse) ParsedConnection.CrmCommunicator.Execute(req);

                        #region Debugging

                        if (debugger != null)
                            debugger.Information("Upload Into CRM Successfully finished");

                        #endregion


                        // Drops the cached list so the new upload appears on the next read.
                        ResetCrmBackedConfigurations();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        #region Debugging

                        if (debugger != null)
                            debugger.Error(ex);

                        // throw; keeps the original stack. The outer catch then receives the
                        // exception and rethrows it as well.
                        if (Debugger.Debugger.ThrowOnException)
                            throw;

                        if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                            debugger.Information("Suppressing exception during initialization of the object");

                        #endregion
                    }
                }
                catch
                {
                    if (Debugger.Debugger.ThrowOnException)
                        throw;
                }
                finally
                {
                    infile.Close();
                }
            }
            // Returns false when the file is missing, or when the read or upload failed and
            // ThrowOnException is off.
            return false;
        }

        /// <summary>
        /// Public entry point to GetSettingsEntities for records that are not backups.
        /// inPreventLoadingOfAdditionalProducts narrows the query to one product name and content
        /// type; otherwise every settings record is loaded.
        /// </summary>
        public static List<SettingsEntity> Items(ManagedConnection inCrmConnection,
            bool inPreventLoadingOfAdditionalProducts = false, bool inIgnoreCacheFlagForCaching = false,
            eProduct? inProduct = null, eProductType? inProductType = null, List<string> inDesiredAttributes = null)
        {
            return GetSettingsEntities(inCrmConnection, false, inPreventLoadingOfAdditionalProducts,
                inIgnoreCacheFlagForCaching, inProduct, inProductType, inDesiredAttributes);
        }

        /// <summary>
        /// Loads only records whose names end in "Backup", with no product or type filter on the
        /// query.
        /// </summary>
        private static List<SettingsEntity> GetBackupSettingsEntities(ManagedConnection inCrmConnection)
        {
            return GetSettingsEntities(inCrmConnection, true, false);
        }

        private static List<SettingsEntity> GetSettingsEntities(ManagedConnection inCrmConnection, bool inBackups,
            bool inPreventLoadingOfAdditionalProducts, bool ignoreCacheFlagForCaching = false,
            eProduct? product = null, eProductType? productType = null, List<string> inDesiredAttributes = null)
        {
            // Builds one SettingsEntity per usable settings record. Each record is passed in as
            // presetEntity, so no extra lookup query runs, but each instance still reads its own
            // detail records with one query per record.
            lock (retrieveSettingsLock)
            {
                // Create our return collection
                var _ours = new List<SettingsEntity>();

                // Query for all the config entities available
                var query = new QueryExpression(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS);
                query.ColumnSet = new ColumnSet(
                    PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                    PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                    PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                    PFC.Lib.Properties.Resources.ATSV_SETTINGS_PRODUCT,
                    PFC.Lib.Properties.Resources.ATSV_SETTINGS_SUBSCRIPTION_NUM);

                // Add filters to the query
                if (inPreventLoadingOfAdditionalProducts)
                {
                    var _filter = query.Criteria.AddFilter(LogicalOperator.And);
                    // The name filter uses eProduct.ToString, taking the connection's product when
                    // none is given, while records are mapped back through eProductDisplayName
                    // below. Both must give the same text for a record to be found and kept.
                    if (product == null || product == eProduct.Undefined)
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                            ConditionOperator.Equal, inCrmConnection.Product.ToString());
                    else
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME,
                            ConditionOperator.Equal, product.Value.ToString());
                    // Without a type, only server-type records are loaded.
                    if (productType == null)
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                            ConditionOperator.Equal, eProductType.server.ToString());
                    else
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_SETTINGS_CONTENT_TYPEDROP,
                            ConditionOperator.Equal, productType.Value.ToString());
                    query.Criteria.AddFilter(_filter);
                }

                try
                {
                    var settings = inCrmConnection.CrmCommunicator.RetrieveMultiple(query).Entities;

                    // iterate
                    foreach (var setting in settings)
                    {
                        try
                        {
                            // A missing name falls back to the text of eProduct.Undefined, which
                            // then goes through the same parsing.
                            var prodName = setting.GetAttributeValue<string>(PFC.Lib.Properties.Resources.ATSV_SETTINGS_SETTINGSNAME)
                                ?? eProduct.Undefined.ToString();
                            // Without inBackups, names ending in "Backup" are parsed unchanged and
                            // are kept only if eProductDisplayName has a member with that name.
                            if (inBackups)
                            {
                                // Only backup records, named after the product with a "Backup"
                                // suffix, are loaded as backups.
                                if (!prodName.EndsWith("Backup"))
                                    continue;
                                // Replace removes every occurrence of "Backup", not just the
                                // suffix, before the name is parsed.
                                prodName = prodName.Replace("Backup", string.Empty);
                            }

                            // Enum.Parse is case-sensitive and throws for an unknown name; the
                            // inner catch then skips that record. The display-name member is cast
                            // to eProduct by numeric value, and records that map to Undefined are
                            // skipped.
                            eProduct Prod = (eProduct)(eProductDisplayName)Enum.Parse(typeof(eProductDisplayName), prodName);
                            if (Prod != eProduct.Undefined)
                            {
                                // Get the product
                                var prodType = (eProductType)Enum.Parse(typeof(eProductType),
                                    setting.GetAttributeValue<string>(PFC.Lib.Properties.Resources.
                                            ATSV_SETTINGS_CONTENT_TYPEDROP) ?? eProductType.server.ToString());

                                // Create the settings entity
                                var _ourSetting = new SettingsEntity(Prod, prodType, inCrmConnection, inBackups, null,
                                    ignoreCacheFlagForCaching, inDesiredAttributes, setting);

                                // Add the record to the collection
                                _ours.Add(_ourSetting);
                            }
                        }
                        catch
                        {
                            // Ignore any invalid settings entries, good or bad should have no issue because
                            // we can default what we don't have and create the settings which we do
                        }
                    }
                }
                catch (AdalLogonEnforcedException)
                {
                    // propagate
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded, and the records built so far are returned,
                    // which is none if RetrieveMultiple itself failed. AdalLogonEnforcedException
                    // above reaches the caller unchanged.
                    UserDebugger.LastException = ex;
                }

                // Return our collection
                return _ours;
            }
        }


        /// <summary>
        ///     Clears the cache for the Entity Managers connection
        /// </summary>
        /// <param name="Crm"></param>
        internal static void ClearEntityCache(ManagedConnection Crm)
        {
            Crm.ClearEntityCache();
        }

        ///<summary>
        ///     Get a default settings Entity based on the internal Connection
        ///     and the product
        ///     This settings entity will load the necessary settings records and
        ///     it will store in it a cache that it only load once (it's only cached per session)
        ///     There is only one settings entity per product which is returned,
        ///     however if a call is made to another product type and of said
        ///     product type doesn't exist for the product then a new one is created
        ///     and added to the internal dictionary. Use this method anytime you need
        ///     to work with the settings entity with the default XrmEntityManager
        /// </summary>
        /// <param name="inProduct"></param>
        /// <param name="inCrmConnection"></param>
        public static SettingsEntity CreateOrRetrieveSettingsEntity(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            // Looks up by product only, whatever the content type, through the Internal method
            // with no org name and the default cache flag.
            lock (retrieveSettingsLock)
            {
                return CreateOrRetrieveSettingsEntityInternal(inProduct, inCrmConnection, null);
            }
        }

        ///<summary>
        ///     Get a default settings Entity based on the internal Connection
        ///     and the product
        ///     This settings entity will load the necessary settings records and
        ///     it will store in it a cache that it only load once (it's only cached per session)
        ///     There is only one settings entity per product which is returned,
        ///     however if a call is made to another product type and of said
        ///     product type doesn't exist for the product then a new one is created
        ///     and added to the internal dictionary. Use this method anytime you need
        ///     to work with the settings entity with the default XrmEntityManager
        /// </summary>
        /// <param name="inProduct"></param>
        /// <param name="inCrmConnection"></param>
        public static SettingsEntity CreateOrRetrieveSettingsEntity(eProduct inProduct, ManagedConnection inCrmConnection, bool inIgnoreCacheFlagForCaching)
        {
            // Same as the overload above, except that a cached instance is reused only if its
            // IgnoreCacheFlagForCaching equals inIgnoreCacheFlagForCaching.
            lock (retrieveSettingsLock)
            {
                return CreateOrRetrieveSettingsEntityInternal(inProduct, inCrmConnection, null, inIgnoreCacheFlagForCaching);
            }
        }

        ///<summary>
        ///     Get a default settings Entity based on the internal Connection
        ///     and the product
        ///     This settings entity will load the necessary settings records and
        ///     it will store in it a cache that it only load once (it's only cached per session)
        ///     There is only one settings entity per product which is returned,
        ///     however if a call is made to another product type and of said
        ///     product type doesn't exist for the product then a new one is created
        ///     and added to the internal dictionary. Use this method anytime you need
        ///     to work with the settings entity with the default XrmEntityManager
        /// </summary>
        /// <param name="inProduct"></param>
        /// <param name="inCrmConnection"></param>
        /// <param name="inOrgName"></param>
        public static SettingsEntity CreateOrRetrieveSettingsEntityCrmDirect(eProduct inProduct,
            ManagedConnection inCrmConnection, string inOrgName)
        {
            // Passes inOrgName on. A non-empty name lets a client-type connection create a missing
            // settings record.
            lock (retrieveSettingsLock)
            {
                return CreateOrRetrieveSettingsEntityInternal(inProduct, inCrmConnection, inOrgName);
            }
        }

        /// <summary>
        /// Returns the connection's cached instance for inProduct, or builds a server-type,
        /// non-backup instance and caches it. Either way the result also becomes the connection's
        /// SettingsCache, and any exception yields null.
        /// </summary>
        public static SettingsEntity CreateOrRetrieveSettingsEntityInternal(eProduct inProduct,
            ManagedConnection inCrmConnection, string inOrgName, bool inIgnoreCacheFlagForCaching = false)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = inCrmConnection.localDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.CreateOrRetrieveSettingsEntityInternal",
                               null);

            #endregion


            lock (retrieveSettingsLock)
            {
                // return value
                SettingsEntity ret = null;

                try
                {
                    SettingsEntity matchedUnqualifiedRet = null;
                    // Only the first cached instance with this product is considered, whatever its
                    // ProductType, because the loop breaks on it in either case.
                    foreach (var setting in inCrmConnection.LocalCachedSettings)
                    {
                        if (setting.Product == inProduct)
                        {
                            #region Debugging

                            if (debugger != null) debugger.Information("Found a pre-loaded SettingsEntity in the Dict");

                            #endregion


                            // A cached instance loaded with the other cache flag read a different
                            // set of detail records, so it is removed and rebuilt rather than
                            // reused.
                            if (setting.IgnoreCacheFlagForCaching != inIgnoreCacheFlagForCaching)
                            {
                                #region Debugging

                                if (debugger != null)
                                    debugger.Information(
                                        "The found SettingsEntity was ignoring settings caching status. Disqualifying from re-use.");

                                #endregion

                                matchedUnqualifiedRet = setting;
                                break;
                            }
                            ret = setting;
                            inCrmConnection.SettingsCache = ret;
                            break;
                        }
                    }

                    if (matchedUnqualifiedRet != null)
                        inCrmConnection.LocalCachedSettings.Remove(matchedUnqualifiedRet);

                    if (ret == null)
                    {
                        #region Debugging

                        if (debugger != null)
                            debugger.Information(
                                "No pre-loaded SettingsEntity in the Dict. Creating a new SettingsEntity...");

                        #endregion

                        // The constructor does not throw on a failed load unless ThrowOnException
                        // is set. An instance with LoadedSuccessfully false can therefore be
                        // cached here and returned by later calls.
                        ret = new SettingsEntity(inProduct, eProductType.server, inCrmConnection, false,
                            inOrgName,
                            inIgnoreCacheFlagForCaching);
                        if (ret != null)
                            inCrmConnection.LocalCachedSettings.Add(ret);
                    }

                    #region Debugging

                    if (debugger != null) debugger.Information("SettingsEntity Creation Successfull");

                    #endregion


                    // The connection's SettingsCache points at the returned instance whether it
                    // was reused or newly built.
                    inCrmConnection.SettingsCache = ret;
                    return ret;
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        ///     Retrieve the settings record
        /// </summary>
        /// <param name="inProduct"></param>
        /// <returns></returns>
        public static SettingsEntity RetrieveSettingsEntity(eProduct inProduct, eProductType inProductType,
            ManagedConnection inCrmConnection,
            bool inPreventLoadingOfAdditionalProducts = false, bool inIgnoreCacheFlagForCaching = false)
        {
            #region Debugging

            // Works like CreateOrRetrieveSettingsEntityInternal but matches both product and
            // content type and never creates a record. On a cache miss it loads records through
            // Items and returns the first match, or null.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = inCrmConnection.localDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.RetrieveSettingsEntity",
                               null);

            #endregion


            lock (retrieveSettingsLock)
            {
                // return value
                SettingsEntity ret = null;

                // loop internal cache
                try
                {
                    SettingsEntity matchedUnqualifiedRet = null;
                    foreach (var setting in inCrmConnection.LocalCachedSettings)
                    {
                        if (setting.Product == inProduct && setting.ProductType == inProductType)
                        {
                            #region Debugging

                            if (debugger != null)
                                debugger.Information("Found a pre-loaded SettingsEntity in the Dict for " +
                                                     inProduct.ToString());

                            #endregion


                            if (setting.IgnoreCacheFlagForCaching != inIgnoreCacheFlagForCaching)
                            {
                                #region Debugging

                                if (debugger != null)
                                    debugger.Information(
                                        "The found SettingsEntity was ignoring settings caching status. Disqualifying from re-use.");

                                #endregion

                                matchedUnqualifiedRet = setting;
                                break;
                            }
                            ret = setting;
                            inCrmConnection.SettingsCache = ret;
                            break;
                        }
                    }

                    if (matchedUnqualifiedRet != null)
                        inCrmConnection.LocalCachedSettings.Remove(matchedUnqualifiedRet);

                    // Not found, create them
                    if (ret == null)
                    {
                        #region Debugging

                        if (debugger != null)
                            debugger.Information("No pre-loaded SettingsEntity in the Dict for " +
                                                 inProduct.ToString() + ". Re-Loading SettingsEntities...");

                        #endregion

                        // inDesiredAttributes is not passed, so instances built here read all of
                        // their detail records. Without inPreventLoadingOfAdditionalProducts,
                        // every settings record is loaded, and each runs its own detail query,
                        // even though only the match is returned.
                        foreach (var setting in Items(inCrmConnection, inPreventLoadingOfAdditionalProducts,
                            inIgnoreCacheFlagForCaching, inProduct, inProductType))
                        {
                            if (setting.Product == inProduct && setting.ProductType == inProductType)
                            {
                                // All other settings are now loaded because Items is the static retrieval of known saved settings
                                inCrmConnection.SettingsCache = setting;

                                // The instance returned here is not added to LocalCachedSettings
                                // by this method, so a later call for the same product and type
                                // goes to CRM again.
                                return setting;
                            }
                        }

                        return null;
                    }

                    #region Debugging

                    if (debugger != null) debugger.Information("SettingsEntity Retrieval Successful");

                    #endregion


                    inCrmConnection.SettingsCache = ret;
                    return ret;
                }
                catch (AdalLogonEnforcedException)
                {
                    // propagate
                    throw;
                }
                catch (Exception ex)
                {
                    // AdalLogonEnforcedException reaches the caller; any other failure is recorded
                    // and gives null.
                    UserDebugger.LastException = ex;
                }
                return null;
            }
        }

        /// <summary>
        ///     Retrieve the settings record
        /// </summary>
        public static SettingsEntity RetrieveBackupSettingsEntity(eProduct inProduct, eProductType inProductType,
            ManagedConnection inCrmConnection)
        {
            // Loads every backup record on each call, with no caching, and returns the first one
            // with a matching product and type, or null.
            lock (retrieveSettingsLock)
            {
                foreach (var setting in GetBackupSettingsEntities(inCrmConnection))
                {
                    if (setting.Product == inProduct && setting.ProductType == inProductType)
                        return setting;
                }
                return null;
            }
        }

        ///<summary>
        ///     Get the timestamp of the settings record
        ///     Makes use of the following XML:
        ///     <fetch mapping=""logical"" distinct='false' version='1.0'>
        ///         <entity name='pfc_configurations'>
        ///             <attribute name='pfc_name' />
        ///             <attribute name='createdon' />
        ///             <filter type='and'>
        ///                 <condition attribute='pfc_name' operator='not-null' />
        ///                 <condition attribute='pfc_product' operator='eq' value="'" + product + "' />
        ///                 <condition attribute='pfc_content_type' operator='eq' value="'" + inProductType.ToString() + "'
        ///                 />
        ///             </filter>
        ///         </entity>
        ///     </fetch>
        /// </summary>
        /// <param name="inProduct"></param>
        /// <param name="inCrmConnection"></param>
        public static DateTime RetrieveSettingsEntityTimeStamp(eProduct inProduct, eProductType inProductType,
            ManagedConnection inCrmConnection)
        {
            #region Debugging

            // Queries configuration records by pfc_product and pfc_content_type with fetch XML and
            // keeps the smallest createdon it finds. DateTime.MinValue stands for no result or a
            // failure.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = inCrmConnection.localDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.RetrieveSettingsEntityTimeStamp",
                               null);

            #endregion


            lock (retrieveSettingsLock)
            {
                // return value
                try
                {
                    SettingsEntity attemptedRet = null;
                    if (attemptedRet == null)
                    {
                        if (debugger != null)
                            debugger.Information("No pre-loaded SettingsEntity in the Dict for " +
                                                 inProduct.ToString() + ". Re-Loading SettingsEntities...");

                        //
                        // Build our fetch XML for timestamp
                        //
                        var fetchXml = new StringBuilder(string.Empty, 1024);
                        fetchXml.Append("<fetch mapping='logical' distinct='false' version='1.0'>");
                        fetchXml.Append("<entity name='pfc_configurations'>");
                        fetchXml.Append("<attribute name='pfc_name' />");
                        fetchXml.Append("<attribute name='createdon' />");
                        fetchXml.Append("<filter type='and'>");
                        fetchXml.Append("<condition attribute='pfc_name' operator='not-null' />");
                        // Enum names contain no quote or markup characters, so they go into the
                        // XML without escaping.
                        fetchXml.Append("<condition attribute='pfc_product' operator='eq' value='" + inProduct.ToString() +
                                        "' />");
                        fetchXml.Append("<condition attribute='pfc_content_type' operator='eq' value='" +
                                        inProductType.ToString() + "' />");
                        fetchXml.Append("</filter>");
                        fetchXml.Append("</entity>");
                        fetchXml.Append("</fetch>");

                        var xmlString = string.Empty;
                        try
                        {
                            //
                            // Make the FetchCall
                            //
                            xmlString = inCrmConnection.CrmCommunicator.Fetch(fetchXml.ToString());

                            // A reply of exactly "<resultset />" is treated as no rows; any other
                            // text is parsed as XML.
                            if (xmlString != "<resultset />")
                            {
                                var minTime = DateTime.MinValue;

                                var Document = new XmlDocument();
                                Document.LoadXml(xmlString);
                                var replyData =
                                    Document.GetElementsByTagName("result");

                                // there is data to be read
                                if (replyData != null && replyData.Count >= 1)
                                {
                                    foreach (XmlElement node in replyData)
                                    {
                                        var tryPrsTime = DateTime.MinValue;
                                        // A result without a createdon element throws and is
                                        // caught below, ending in MinValue. An unparseable date
                                        // yields MinValue from TryParse.
                                        DateTime.TryParse(
                                            node.SelectNodes("createdon")[0]
                                                .InnerText, out
                                                tryPrsTime);
                                        if (minTime == DateTime.MinValue || minTime > tryPrsTime)
                                            minTime = tryPrsTime;
                                    }
                                }

                                return minTime;
                            }
                            if (debugger != null)
                                debugger.Information("Searched CRM itself, no results available returning null");
                        }
                        catch
                        {
                        }
                        return DateTime.MinValue;
                    }
                    return DateTime.MinValue;
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
        }


        /// <summary>
        /// Deletes the entity's settings record in CRM. This method does not touch detail records
        /// or the connection's LocalCachedSettings, and a failure returns false after being
        /// recorded.
        /// </summary>
        public static bool Remove(SettingsEntity entity)
        {
            try
            {
                entity.ParsedConnection.CrmCommunicator.Delete(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS,
                    entity.SettingsEntityKey);

                return true;
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }

            return false;
        }

        /// <summary>
        ///     Internal Method for splitting reading the Settings Data
        /// </summary>
        [Debugger.MethodName("ReadSettingsData")]
        private void ReadSettingsData(string orgName, List<string> desiredAttributes)
        {
            // Replaces SettingsCache with this record's detail records from CRM, optionally
            // narrowed by the cache flag and by desired key patterns.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger ?? UserDebugger.GetDebugger("SettingsEntity.ReadSettingsData", null);

            try
            {
                // start debugging
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Method started");
                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Input (above) validated");

                #region Query

                var _orgMap = new QueryExpression(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT);
                _orgMap.ColumnSet = new ColumnSet(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                    PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE,
                    PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_ID);
                var _filter =
                    _orgMap.Criteria.AddFilter(LogicalOperator.And);
                // With IgnoreCacheFlagForCaching set, only records whose disable-client-cache
                // field is true are loaded; otherwise that field is not filtered.
                if (IgnoreCacheFlagForCaching)
                    _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DISABLECLIENTCACHE,
                        ConditionOperator.Equal, true);
                _filter.AddCondition(PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                    ConditionOperator.Equal, settingsEntityKey);
                // A null or empty desiredAttributes loads every detail record of this settings
                // record.
                if (desiredAttributes?.Count > 0)
                {
                    // Each entry becomes a Like condition in an Or group, with * turned into the %
                    // wildcard. For example, "mail.*" becomes "mail.%" and matches any key
                    // starting with "mail.".
                    if (desiredAttributes.Where(a => a != null).FirstOrDefault() != null) // true if we have at least one
                    {
                        var _selective = _orgMap.Criteria.AddFilter(LogicalOperator.Or);
                        foreach (var desiredAttribute in desiredAttributes)
                        {
                            _selective.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                                ConditionOperator.Like, desiredAttribute.Replace('*', '%'));
                        }
                        _filter.AddFilter(_selective);
                    }
                    else
                    {
                        // Reached only when every entry in the list is null.
                        _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                            ConditionOperator.In, desiredAttributes.ToArray());
                    }
                }
                // The whole cache is replaced, so entries added by RefreshUnsplitKey and removals
                // made by lookups do not survive a reload.
                _orgMap.Criteria.AddFilter(_filter);

                #endregion

                // execute
                SettingsCache = ParsedConnection.CrmCommunicator.RetrieveMultiple(_orgMap);

                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null) debugger.Information("Method finished");

                #endregion
            }
            catch (Exception ex)
            {
                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                        debugger.InnerError(exInner);
                }

                #endregion

                if (debugger != null)
                    debugger.LastException = ex;

                if (Debugger.Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.Information("Suppressing exception during initialization of the object");
            }
            finally
            {
                #region Debugging

                if (Debugger.Debugger.DebuggingIsActive && debugger != null)
                    debugger.StopMemberDebugging();

                #endregion
            }
        }

        //
        // Refresh the split key of a certain setting
        //
        public bool RefreshUnsplitKey(string keyName)
        {
            // Public form with no org name and no disable-client-cache filter. It returns whether
            // exactly one matching record was found and added to the cache.
            return RefreshUnsplitKey(keyName, null, false);
        }

        //
        // Refresh the split key of a certain setting
        //
        public bool RefreshUnsplitKeyDirect(string keyName, string inOrgName)
        {
            return RefreshUnsplitKey(keyName, inOrgName, false);
        }

        // 
        // Refresh the split key of a certain setting
        //
        private bool RefreshUnsplitKey(string keyName, string orgName, bool isCached)
        {
            // GetSettingsValueEntity first drops any cached entry with this exact key, and the
            // fresh record is added back only when exactly one matches. A key that no longer
            // exists in CRM therefore also disappears from the cache.
            var result = GetSettingsValueEntity(keyName, isCached);
            if (result != null)
            {
                SettingsCache.Entities.Add(result);
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Get a setting id directly from CRM
        /// </summary>
        private string GetSettingsValueIdUnsplit(string theKey)
        {
            // Queries CRM with the disable-client-cache field required to be false. Returns null
            // when no record or several records match.
            var entity = GetSettingsValueEntity(theKey, true);
            if (entity == null)
                return null;
            return entity.Id.ToString();
        }

        /// <summary>
        ///     Get a setting value directly from CRM
        /// </summary>
        private string GetSettingsValue(string theKey)
        {
            // Runs the same query and returns the value text, or null when no single record
            // matches or the record has no value.
            var entity = GetSettingsValueEntity(theKey, true);
            return entity?.GetAttributeValue<string>(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE);
        }

        /// <summary>
        ///     Reassembles a value which was stored split into several settings
        /// </summary>
        private string GetLargeValue(string theKey, string theDefault, bool isCached)
        {
            // Stops the nested reassembly described at getValueSplitActive. For a part key, the
            // nested call returns an empty string instead of searching for parts of parts.
            if (getValueSplitActive)
                return string.Empty;

            var index = 0;
            getValueSplitActive = true;
            // Part 0 must exist and be non-empty; without it the key counts as not split and null
            // is returned.
            var theValue = GetValueWithSplit(theKey + "__alvoria_" + index, null, isCached);
            if (string.IsNullOrEmpty(theValue))
            {
                getValueSplitActive = false;
                return null;
            }

            // the first four characters hold the number of following parts
            var parts = int.Parse(theValue.Substring(0, 4), NumberStyles.HexNumber, null);
            // For example, if part 0 is "0002abc…", parts becomes 2 and the remaining text "abc…"
            // is followed by parts 1 and 2.
            theValue = theValue.Substring(4);
            // A part that cannot be found adds null, which string concatenation treats as empty.
            for (var i = 1; i <= parts; i++)
                theValue += GetValueWithSplit(theKey + "__alvoria_" + i, null, isCached);

            getValueSplitActive = false;
            return theValue;
        }

        /// <summary>
        /// Always allows split reassembly, so a missing part reaches the guarded nested
        /// GetLargeValue instead of failing directly.
        /// </summary>
        private string GetValueWithSplit(string inKey, string inDefault, bool includeUncachedSettings)
        {
            return GetValue_Internal(inKey, inDefault, includeUncachedSettings, true);
        }

        /// <summary>
        ///     Gets a setting
        /// </summary>
        private string GetValue_Internal(string inKey, string inDefault, bool includeUncachedSettings,
            bool searchForSplitValues)
        {
            #region Debugging

            // Looks the key up in SettingsCache by exact match first. If that fails, it either
            // queries CRM directly (includeUncachedSettings) or reassembles a split value
            // (searchForSplitValues), and only when both flags are false does it try a Like match
            // in the cache. inDefault stands in for any missing value.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.GetValue_Internal", null);

            #endregion

            try
            {
                if (string.IsNullOrEmpty(inKey))
                {
                    #region Debugging

                    if (debugger != null) debugger.Information("Called with empty key, aborted value retrieval");

                    #endregion

                    // An empty key returns an empty string, not inDefault.
                    return string.Empty;
                }

                Entity found = null;
                // The exact match reads the literal "pfc_detailkey" attribute. A cached entity
                // without it throws, and the catch below takes over.
                if (SettingsCache != null && SettingsCache.Entities.Count > 0)
                    found = SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString() == inKey)
                        .FirstOrDefault();
                else if (debugger != null)
                    debugger.Information("The settings cache is empty");

                if (found == null)
                {
                    if (includeUncachedSettings)
                    {
                        // When includeUncachedSettings is true, the direct query gives the answer
                        // and split parts are not searched on this path.
                        var uncached = GetSettingsValue(inKey);
                        return uncached ?? inDefault;
                    }
                    if (searchForSplitValues)
                    {
                        // For example, when key "k" is not cached, part 0 of "k" is read and, if
                        // present, the parts are joined; otherwise the null result becomes
                        // inDefault.
                        var split = GetLargeValue(inKey, null, includeUncachedSettings);
                        return split ?? inDefault;
                    }
                }

                // Reached only when both flags are false. The Like match can find keys that the
                // exact comparison missed.
                if (found == null)
                    found = SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString().Like(inKey))
                        .FirstOrDefault();

                var val = found != null
                    ? found.GetAttributeValue<string>(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE)
                    : null;
                // A matched record that has no value also yields inDefault.
                return val ?? inDefault;
            }
            catch (Exception ex)
            {
                if (debugger != null)
                    debugger.Information("Get failed, reason: " + ex.Message + "\n" + ex.StackTrace);
                UserDebugger.LastException = ex;
            }

            // After an exception the fallbacks run in sequence: a direct value wins, otherwise a
            // split value, otherwise inDefault. Unlike the normal path above, both fallbacks can
            // be tried in one call.
            if (includeUncachedSettings)
            {
                var uncached = GetSettingsValue(inKey);
                if (uncached != null)
                    return uncached;
            }
            if (searchForSplitValues)
            {
                var split = GetLargeValue(inKey, string.Empty, includeUncachedSettings);
                return split ?? inDefault;
            }
            return inDefault;
        }

        /// <summary>
        ///     Get a temporary setting value
        /// </summary>
        private string GetTempValue_INTERNAL(string theKey)
        {
            // Fetches the first configuration record whose pfc_detailkey equals theKey, across all
            // settings records, and returns its pfc_detailvalue, or null when none matches.
            // SecurityElement.Escape XML-escapes the key so that quotes or angle brackets cannot
            // break the fetch XML.
            var fetchXml = new StringBuilder(string.Empty, 1536);
            fetchXml.Append("<fetch mapping='logical' distinct='false' version='1.0'>");
            fetchXml.Append("<entity name='pfc_configurations' >");
            fetchXml.Append("<attribute name='pfc_configurationsid' />");
            fetchXml.Append("<attribute name='pfc_detailkey' />");
            fetchXml.Append("<attribute name='pfc_detailvalue' />");
            fetchXml.Append("<filter type='and'>");
            fetchXml.Append("<condition attribute='pfc_detailkey' operator='eq' value='" +
                            System.Security.SecurityElement.Escape(theKey) + "' />");
            fetchXml.Append("</filter>");
            fetchXml.Append("</entity>");
            fetchXml.Append("</fetch>");

            var theResult = string.Empty;
            var ds = new DataSet();
            try
            {
                theResult = ParsedConnection.CrmCommunicator.Fetch(fetchXml.ToString());

                //
                // Read the xmlstring into our ds
                //
                var dt = new DataTable("result");
                dt.Columns.Add("pfc_configurationsid", typeof (string));
                dt.Columns.Add("pfc_detailkey", typeof (string));
                dt.Columns.Add("pfc_detailvalue", typeof (string));
                ds.Tables.Add(dt);
                var sr = new StringReader(theResult);
                // ReadXml with IgnoreSchema fills only the predefined "result" table and its three
                // columns; other elements in the reply are dropped.
                ds.ReadXml(sr, XmlReadMode.IgnoreSchema);

                //
                // Map our columns
                //
                dt.Columns["pfc_configurationsid"].ColumnName = "pfc_configurationsid";
                dt.Columns["pfc_detailkey"].ColumnName = "pfc_detailkey";
                dt.Columns["pfc_detailvalue"].ColumnName = "pfc_detailvalue";

                //
                // See if there is anything
                //
                if (dt.Rows.Count > 0)
                {
                    // When several records share the key, only the first row is used.
                    theResult = dt.Rows[0]["pfc_detailvalue"].ToString();
                    return theResult;
                }
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
                // The exception is recorded and rethrown to the public wrappers, which record it
                // again and return their fallback value.
                throw ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
                throw ex;
            }
            return null;
        }

        /// <summary>
        ///     Get a temporary setting id
        /// </summary>
        private string GetTempKeyId(string theKey)
        {
            // Runs the same fetch as GetTempValue_INTERNAL but returns the record id text taken
            // from pfc_configurationsid.
            var fetchXml = new StringBuilder(string.Empty, 1536);
            fetchXml.Append("<fetch mapping='logical' distinct='false' version='1.0'>");
            fetchXml.Append("<entity name='pfc_configurations' >");
            fetchXml.Append("<attribute name='pfc_configurationsid' />");
            fetchXml.Append("<attribute name='pfc_detailkey' />");
            fetchXml.Append("<attribute name='pfc_detailvalue' />");
            fetchXml.Append("<filter type='and'>");
            fetchXml.Append("<condition attribute='pfc_detailkey' operator='eq' value='" +
                            System.Security.SecurityElement.Escape(theKey) + "' />");
            fetchXml.Append("</filter>");
            fetchXml.Append("</entity>");
            fetchXml.Append("</fetch>");

            var theResult = string.Empty;
            var ds = new DataSet();
            try
            {
                theResult = ParsedConnection.CrmCommunicator.Fetch(fetchXml.ToString());

                //
                // Read the xmlstring into our ds
                //
                var dt = new DataTable("result");
                dt.Columns.Add("pfc_configurationsid", typeof (string));
                dt.Columns.Add("pfc_detailkey", typeof (string));
                dt.Columns.Add("pfc_detailvalue", typeof (string));
                ds.Tables.Add(dt);
                var sr = new StringReader(theResult);
                ds.ReadXml(sr, XmlReadMode.IgnoreSchema);

                //
                // Map our columns
                //
                dt.Columns["pfc_configurationsid"].ColumnName = "pfc_configurationsid";
                dt.Columns["pfc_detailkey"].ColumnName = "pfc_detailkey";
                dt.Columns["pfc_detailvalue"].ColumnName = "pfc_detailvalue";

                //
                // See if there is anything
                //
                if (dt.Rows.Count > 0)
                {
                    theResult = dt.Rows[0]["pfc_configurationsid"].ToString();
                    return theResult;
                }
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
                throw ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
                throw ex;
            }
            return null;
        }

        public string GetLocalSettingValue(string inName)
        {
            return string.Empty;
        }

        /// <summary>
        ///     get a setting id
        /// </summary>
        public string GetSettingsValueID(string theKey)
        {
            // Tries a Like match in SettingsCache first and falls back to a direct CRM query,
            // which also drops the exact-key cache entry. That direct query requires the
            // disable-client-cache field to be false.
            try
            {
                var key = string.Empty;

                var val = SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString().Like(theKey))
                    .FirstOrDefault();
                if (val != null)
                    key = val.Id.ToString();
                else
                    key = GetSettingsValueIdUnsplit(theKey);
                return key;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
                // A failing cache lookup, such as an entity without "pfc_detailkey" or a null
                // cache, still falls back to the direct query.
                return GetSettingsValueIdUnsplit(theKey);
            }
        }

        /// <summary>
        ///     Sets a split string into the current settings entity
        /// </summary>
        private bool SetLargeValue(string theKey, string theValue, bool isCached)
        {
            // Delete all our settings
            DeleteValue(theKey);
            // Both deletes work from SettingsCache, so they remove the plain key and any old parts
            // that are currently cached, deleting them in CRM as well.
            DeleteValues(theKey + "__alvoria_%");

            // Goes from 16bit fixed-length number to a fixed-length string of 4bytes
            var breakFixedHexDigits = ((int) Math.Floor(((float) theValue.Length + 4)
                                                        / ((float) SettingsSplitThreshold)));
            // For example, with a threshold of 100000 and a 250000-character value, (250000 + 4) /
            // 100000 floors to 2 and the prefix is "0002". The resulting 250004-character text is
            // written as parts 0 and 1 of 100000 characters each and part 2 of 50004.
            theValue = breakFixedHexDigits.ToString("X4") + theValue;
            var retVal = true;
            // Parts run from 0 to breakFixedHexDigits inclusive, giving breakFixedHexDigits + 1
            // records. No slice is longer than the threshold, so SetValue_Internal never splits
            // again. When the prefixed length is an exact multiple of the threshold, the last
            // slice is empty.
            for (var i = 0; i <= breakFixedHexDigits; i++)
            {
                var subTheValue = string.Empty;
                if (i < breakFixedHexDigits)
                    subTheValue = theValue.Substring(i * SettingsSplitThreshold, SettingsSplitThreshold);
                else
                    subTheValue = theValue.Substring(i * SettingsSplitThreshold);

                // Set the value split flag to true
                setValueSplitActive = true;

                // Set the value
                retVal &= SetValue_Internal(theKey + "__alvoria_" + i, subTheValue, isCached);
            }
            // The flag is set again before each part because SetValue_Internal clears it after
            // every successful write. While set, it stops SetValue_Internal from deleting parts
            // that were already written.
            setValueSplitActive = false;
            // True only when every part was written; a failed part does not stop the later ones.
            return retVal;
        }

        /// <summary>
        ///     Sets a setting
        /// </summary>
        private bool SetValue_Internal(string inKey, string inValue, bool isCached)
        {
            #region Debugging

            // Writes one detail record for inKey under this settings record, updating the existing
            // record when GetSettingsValueID finds one and creating it otherwise, and then reloads
            // SettingsCache. Values longer than SettingsSplitThreshold are handed to
            // SetLargeValue.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger ?? UserDebugger.GetDebugger("SettingsEntity.SetValue_Internal", null);

            #endregion


            if (string.IsNullOrEmpty(inKey))
            {
                #region Debugging

                if (debugger != null) debugger.Information("Called with empty key, Aborted Set Value");

                #endregion


                // An empty key counts as success without writing anything.
                return true;
            }

            // A null value is never split and is written as is.
            if (inValue?.Length > SettingsSplitThreshold)
            {
                return SetLargeValue(inKey, inValue, isCached);
            }
            // Split Management, delete the next key of the next split,
            // while we are splitting recursively we don't want to delete
            // anything otherwise we kill our own work
            if (!setValueSplitActive)
            {
                var retVal = true;
                // Outside a split write, parts left from an earlier large value are deleted.
                // DeleteValue also returns true for keys it does not find, so the loop goes
                // through all 100 part keys unless a delete fails. During a split write the cache
                // is reloaded instead, so the lookup below sees parts written earlier.
                for (var i = 0; retVal && i < 100; retVal = DeleteValue(inKey + "__alvoria_" + i), i++)
                    ;
            }
            else
                Refresh();

            try
            {
                #region Debugging

                if (debugger != null)
                    debugger.Information("Preparing Key:\n "
                                         + inKey + "\nValue:\n" + inValue + "\nIsCached: " + isCached);

                #endregion


                // An id from the cache or from a direct query means the record exists and is
                // updated; otherwise a new record is created.
                if (!string.IsNullOrEmpty(GetSettingsValueID(inKey)))
                {
                    var settingsId = GetSettingsValueID(inKey);

                    #region Debugging

                    if (debugger != null)
                        debugger.Information("Retrieved Settings Value for ID # " + settingsId);

                    #endregion

                    var cols = new ColumnSet();
                    cols.Columns.AddRange(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DISABLECLIENTCACHE,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_SPLIT_INDEX,
                        PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_SPLIT_HEAD);
                    // The record is read back with these columns so the current value can be
                    // compared before anything is written.
                    var test =
                        ParsedConnection.CrmCommunicator.Retrieve(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT,
                            new Guid(settingsId), cols);
                    var updated = false;
                    test.Attributes[PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY] = inKey;
                    if (test.Attributes.Contains(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE))
                    {
                        // The update is sent only when the value text differs, and the isCached
                        // argument is written only together with a changed value.
                        updated = (test.Attributes[PFC.Lib.Properties.Resources.
                            ATSV_CONFIGURATIONS_DETAILVALUE] ?? string.Empty).ToString() != inValue;
                        test.Attributes[PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE] = inValue;
                    }
                    else
                    {
                        test.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE, inValue);
                        updated = true;
                    }
                    if (updated)
                    {
                        test.Attributes[PFC.Lib.Properties.Resources.
                            ATSV_CONFIGURATIONS_DISABLECLIENTCACHE] = isCached;

                        #region Debugging

                        if (debugger != null) debugger.Information("Updating the value in CRM");

                        #endregion


                        ParsedConnection.CrmCommunicator.Update(test);
                    }
                }
                else
                {
                    #region Debugging

                    if (debugger != null) debugger.Information("No value available in CRM, creating it now");

                    #endregion


                    var test = new Entity(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT);
                    test.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY, inKey);
                    test.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE, inValue);
                    test.
                        Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DISABLECLIENTCACHE, isCached);
                    // New records are linked to this settings record, which ReadSettingsData
                    // filters on, so they appear after the Refresh below.
                    test.Attributes.Add(
                        PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                        new EntityReference(PFC.Lib.Properties.Resources.ELTS_ALL_SETTINGS, SettingsEntityKey));

                    #region Debugging

                    if (debugger != null) debugger.Information("Creating settings record in CRM");

                    #endregion


                    ParsedConnection.CrmCommunicator.Create(test);
                }

                // Refresh this entity after a set
                Refresh();

                // During a split write the cache is therefore reloaded both before and after each
                // part.
                setValueSplitActive = false;
                return true;
            }
            catch (SoapException ex)
            {
                // Failures are recorded and give false.
                UserDebugger.LastException = ex;
                if (debugger != null) debugger.Information("Set Failed for key " + inKey + ", reason: " + ex.Detail);
                return false;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;

                if (debugger != null)
                    debugger.Information("Set Failed for key " + inKey + ", reason: " + ex.Message);
            }
            setValueSplitActive = false;
            return false;
        }

        /// <summary>
        /// Stores the encrypted text; GetSecureValue reverses the encryption when reading.
        /// </summary>
        public bool SetSecureValue(string inKey, string inValue, bool isCached)
        {
            return SetValue_Internal(inKey,
                LicenseCryptography.EncryptData(inValue),
                isCached);
        }

        public bool SetValue(string inKey, string inValue, bool isCached)
        {
            return SetValue_Internal(inKey, inValue, isCached);
        }

        public bool SetValue(string inKey, string inValue)
        {
            // isCached defaults to true here, and that value is written to the
            // disable-client-cache field of new or changed records.
            return SetValue_Internal(inKey, inValue, true);
        }

        /// <summary>
        ///     Re-Loads the Settings Cache from the XRM
        /// </summary>
        public void Refresh()
        {
            // Reuses the desired attributes given at construction, so an instance loaded with a
            // narrowed set stays narrowed after reloading.
            ReadSettingsData(null, _desiredAttributes);
        }

        /// <summary>
        ///     Deletes a setting
        /// </summary>
        public bool DeleteValue(string inKey)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.DeleteValue", null);

            #endregion


            try
            {
                // Matches the exact key in SettingsCache only. A key that is not cached is not
                // deleted in CRM, and the call still counts as success.
                var e = SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString() == inKey)
                    .FirstOrDefault();
                if (e != null)
                {
                    #region Debugging

                    if (debugger != null) debugger.Information("Deleting Value of Key: " + inKey);

                    #endregion


                    SettingsCache.Entities.Remove(e);
                    ParsedConnection.CrmCommunicator.Delete(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT,
                        e.Id);
                }
                return true;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }
            return false;
        }

        /// <summary>
        ///     Deletes a setting
        /// </summary>
        public bool DeleteValues(string inKeyPattern)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.DeleteValue", null);

            #endregion


            try
            {
                // Unlike DeleteValue, this returns true only when at least one cached entry
                // matched the pattern and was deleted.
                var retVal = false;
                foreach (var e in SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString().Like(inKeyPattern)).ToList())
                {
                    if (e != null)
                    {
                        #region Debugging

                        if (debugger != null) debugger.Information("Deleting Value of Key: " + inKeyPattern);

                        #endregion


                        SettingsCache.Entities.Remove(e);
                        ParsedConnection.CrmCommunicator.Delete(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT,
                            e.Id);
                        retVal = true;
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }
            return false;
        }

        /// <summary>
        ///     Gets a setting
        /// </summary>
        public string GetValue(string inKey)
        {
            // includeUncachedSettings is the inverse of IgnoreCacheFlagForCaching, and split
            // reassembly is the inverse of DisableSplitSettings. The overloads below let callers
            // override these one at a time.
            return GetValue_Internal(inKey, null, !IgnoreCacheFlagForCaching, !DisableSplitSettings);
        }

        /// <summary>
        ///     Gets a setting
        /// </summary>
        public string GetValue(string inKey, string inDefault)
        {
            return GetValue_Internal(
                inKey,
                inDefault,
                !IgnoreCacheFlagForCaching,
                !DisableSplitSettings);
        }

        /// <summary>
        ///     Gets a setting
        /// </summary>
        public string GetValue(string inKey, string inDefault, bool includeUncachedSettings)
        {
            return GetValue_Internal(inKey, inDefault, includeUncachedSettings, !DisableSplitSettings);
        }

        /// <summary>
        ///     Gets a setting
        /// </summary>
        public string GetValue(string inKey, string inDefault, bool includeUncachedSettings, bool searchForSplitValues)
        {
            return GetValue_Internal(inKey, inDefault, includeUncachedSettings, searchForSplitValues);
        }

        public string GetSecureValue(string inKey, string inDefault)
        {
            string result = GetValue_Internal(inKey, inDefault, !IgnoreCacheFlagForCaching, !DisableSplitSettings);

            // When nothing is found, the default comes back without decryption. A stored value
            // equal to inDefault is also returned without decryption.
            if (result == inDefault)
                return result;

            return LicenseCryptography.DecryptData(result);
        }

        /// <summary>
        /// Works on the cache only: it lists the pfc_detailkey of every cached record whose key
        /// matches inKey through Like, without querying CRM.
        /// </summary>
        public List<string> GetKeys(string inKey)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.GetKeys", null);

            #endregion

            if (string.IsNullOrEmpty(inKey))
            {
                #region Debugging

                if (debugger != null) debugger.Information("Called with empty key, Aborted Get Value");

                #endregion


                return new List<string>();
            }

            var found = SettingsCache.
                Entities.Where(a => a.Attributes["pfc_detailkey"].ToString().Like(inKey));
            var keys = new List<string>();
            foreach (var f in found)
            {
                try
                {
                    keys.Add(f.GetAttributeValue<string>(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY));
                }
                catch
                {
                }
            }
            return keys;
        }

        /// <summary>
        /// Uses the same cache-only Like match but returns values; a record without a value adds
        /// null.
        /// </summary>
        public List<string> GetValues(string inKey)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.GetValues", null);

            #endregion

            if (string.IsNullOrEmpty(inKey))
            {
                #region Debugging

                if (debugger != null) debugger.Information("Called with empty key, Aborted Get Value");

                #endregion


                return new List<string>();
            }

            var found = SettingsCache.
                Entities.Where(a => a.Attributes["pfc_detailkey"].ToString().Like(inKey));
            var values = new List<string>();
            foreach (var f in found)
            {
                try
                {
                    values.Add(f.GetAttributeValue<string>(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE));
                }
                catch
                {
                }
            }
            return values;
        }

        /// <summary>
        /// Returns an empty string on failure but null when no record matches, whereas the overload
        /// below returns defaultValue in both cases.
        /// </summary>
        public string GetTempValue(string inKey)
        {
            try
            {
                var val = GetTempValue_INTERNAL(inKey);
                return val;
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }
            return string.Empty;
        }

        public string GetTempValue(string inKey, string defaultValue)
        {
            try
            {
                var val = GetTempValue_INTERNAL(inKey);

                return val ?? defaultValue;
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }
            return defaultValue;
        }

        /// <summary>
        ///     Gets the unqiue id of a record for our private settings set new
        /// </summary>
        public string GetTemporarySettingsKeyID(string inKey)
        {
            // Returns null on failure or when no record matches.
            try
            {
                return GetTempKeyId(inKey);
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
            }
            return null;
        }

        /// <summary>
        /// Deletes the first record whose key matches inKey. Returns false when none is found or
        /// the delete fails.
        /// </summary>
        public bool DeleteTempValue(string inKey)
        {
            var _key = GetTemporarySettingsKeyID(inKey);
            if (_key != null)
            {
                try
                {
                    ParsedConnection.CrmCommunicator.Delete(PFC.Lib.Properties.Resources.ELTS_PRIVATESETTINGS,
                        new Guid(_key));
                    return true;
                }
                catch (SoapException ex)
                {
                    UserDebugger.LastException = ex;
                }
                catch (Exception ex)
                {
                    UserDebugger.LastException = ex;
                }
            }
            return false;
        }

        public bool SetTempValue(string inKey, string inValue)
        {
            #region Debugging

            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.SetTempValue", null);

            #endregion


            try
            {
                // Updates the first record with this key when the fetch finds one, writing only if
                // the value changed; otherwise it creates a new record holding the key and value.
                // Unlike SetValue, it stores no settings id or cache flag and never splits.
                var _tempRec = GetTemporarySettingsKeyID(inKey);
                if (!string.IsNullOrEmpty(_tempRec))
                {
                    var creditID = _tempRec;
                    var cols = new ColumnSet();
                    cols.Columns.AddRange(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                        "pfc_detailvalue");

                    var ec =
                        ParsedConnection.CrmCommunicator.Retrieve(PFC.Lib.Properties.Resources.ELTS_PRIVATESETTINGS,
                            new Guid(creditID), cols);
                    ec.Attributes[PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY] = inKey;
                    var updated = false;
                    ec.Attributes[PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY] = inKey;
                    if (ec.Attributes.Contains("pfc_detailvalue"))
                    {
                        updated = (ec.Attributes["pfc_detailvalue"] ?? string.Empty).ToString() != inValue;
                        ec.Attributes["pfc_detailvalue"] = inValue;
                    }
                    else
                    {
                        ec.Attributes.Add("pfc_detailvalue", inValue);
                        updated = true;
                    }
                    if (updated)
                    {
                        #region Debugging

                        if (debugger != null) debugger.Information("Updating the value in CRM");

                        #endregion


                        ParsedConnection.CrmCommunicator.Update(ec);
                    }
                }
                else
                {
                    var ec = new Entity(PFC.Lib.Properties.Resources.ELTS_PRIVATESETTINGS);
                    ec.Attributes.Add(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY, inKey);
                    ec.Attributes.Add("pfc_detailvalue", inValue);

                    ParsedConnection.CrmCommunicator.Create(ec);
                }

                return true;
            }
            catch (SoapException ex)
            {
                UserDebugger.LastException = ex;
                if (debugger != null)
                    debugger.Information("Set Failed for key " + inKey + ", reason: " + ex.Detail);
            }
            catch (Exception ex)
            {
                UserDebugger.LastException = ex;
                if (debugger != null)
                    debugger.Information("Set Failed for key " + inKey + ", reason: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        ///     Will return a display name for a product
        ///     from a given eProduct enum variable
        /// </summary>
        public static string GetProductDisplayNameFromProductEnum(eProduct inProduct)
        {
            try
            {
                // Enum casts keep the numeric value, so this returns the eProductDisplayName
                // member with the same number, or that number as text when no such member exists.
                eProductDisplayName ePdn = (eProductDisplayName)inProduct;
                return ePdn.ToString();
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        ///     Will return a eProduct enum variable from a
        ///     string value
        /// </summary>
        public static eProduct GetProductFromString(string inProduct)
        {
            try
            {
                // Enum.Parse accepts member names, case-sensitively, as well as numeric strings. A
                // null or unknown name gives Undefined.
                return (eProduct)Enum.Parse(typeof (eProduct), inProduct);
            }
            catch
            {
            }
            return eProduct.Undefined;
        }

        /// <summary>
        ///     Get a setting
        /// </summary>
        private Entity GetSettingsValueEntity(string inKey, bool isCached)
        {
            #region Debugging

            // Fetches the single detail record of this settings record whose key matches inKey
            // through the CRM Like operator. isCached adds the condition that the
            // disable-client-cache field is false, and zero or several matches give null.
            Debugger.IDebugger debugger = null;
            if (Debugger.Debugger.DebuggingIsActive)
                debugger = this._localCachedDebugger
                           ?? UserDebugger.GetDebugger("SettingsEntity.GetSettingsValueEntity", null);

            #endregion

            if (debugger != null) debugger.Information("Getting Entity for key: " + inKey);

            try
            {
                //
                // Force a refresh, remove the specified entity
                //
                var e = SettingsCache.Entities.Where(a => a.Attributes["pfc_detailkey"].ToString() == inKey)
                    .FirstOrDefault();
                // The exact-key cache entry is dropped before the query, even if the query then
                // fails. Callers that want the entry cached must add the result back, as
                // RefreshUnsplitKey does.
                if (e != null)
                    SettingsCache.Entities.Remove(e);

                #region Debugging

                if (debugger != null) debugger.Information("Internal Get Setting settings");

                #endregion

                #region Query

                var query = new QueryExpression(PFC.Lib.Properties.Resources.ELTS_SETTINGS_SPLIT);
                query.ColumnSet = new ColumnSet(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                    PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILVALUE,
                    PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_ID);
                var _filter =
                    query.Criteria.AddFilter(LogicalOperator.And);
                if (isCached)
                    _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DISABLECLIENTCACHE,
                        ConditionOperator.Equal, false);
                _filter.AddCondition(PFC.Lib.Properties.Resources.ALST_SETTINGS_ID,
                    ConditionOperator.Equal, settingsEntityKey);
                // Like accepts % and _ wildcards in inKey, which is why more than one record can
                // match.
                _filter.AddCondition(PFC.Lib.Properties.Resources.ATSV_CONFIGURATIONS_DETAILKEY,
                    ConditionOperator.Like, inKey);
                query.Criteria.AddFilter(_filter);

                #endregion

                var ec = ParsedConnection.CrmCommunicator.RetrieveMultiple(query);
                if (ec.Entities.Count == 1)
                    return ec.Entities[0];
            }
            catch
            {
            }
            return null;
        }
    }
}

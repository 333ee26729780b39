/*
 * Wraps an IOrganizationService and its execution context in one object that CRM-facing code uses
 * for queries, writes, settings lookups and licensing data. One of the Init overloads must run
 * before any member that reads _organizationService or context, since those fields start out null.
 * CrmCommunicator, InitParameters, User, Identity, GetBaseProvider and GetCurrentCrmUser all
 * return this same instance, so code written against several provider roles reaches one
 * connection. Several values are filled on first read and then kept: the CRM version, the
 * app-module role lists, the security-role counting flag, the SKU model and the Graph cache. Fetch
 * and FetchAll move to the RetrieveMultiple path for good after one specific service fault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Storage.CrmDataProvider.MetaData;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.Titan.Settings;
using Storage.CrmDataProvider.WebService;
using Storage.CrmDataProvider.Licensing;
using Storage.MSGraphAPI;

namespace Storage.CrmDataProvider
{
    public class ManagedConnection
    {
        #region "Instance Properties"

        /// <summary>
        /// Set by the constructor and exposed through Product and ProductType; MsGraphCache copies
        /// Product when the cache is first built.
        /// </summary>
        private Titan.Settings.eProduct product;
        private Titan.Settings.eProductType productType;

        /// <summary>
        /// Assigned by Init, and every forwarding method below calls through it.
        /// </summary>
        public IOrganizationService _organizationService;
        /// <summary>
        /// Supplies UserId, OrganizationId and OrganizationName; the IServiceProvider overload of
        /// Init stores an IPluginExecutionContext here.
        /// </summary>
        public IExecutionContext context;
        /// <summary>
        /// DebugMsg writes only when this is non-null, and MsGraphCache prefers it over a newly
        /// obtained debugger.
        /// </summary>
        public IDebugger localDebugger;

        public int LocalTMCacheTTL { get; set; } = 168;

        #endregion


        /// <summary>
        /// Recomputed on every read, because _crtRes keeps no cached value.
        /// </summary>
        public string CRTextRessource
        {
            get
            {
                return _crtRes;
            }
        }

        private string _crtRes
        {
            get
            {
                // Reads the property found by SelfRefP from this instance and turns its value into
                // a byte buffer with LicenseCryptography.GetKeyBytes.
                byte[] buf = LicenseCryptography.GetKeyBytes(SelfRefP.GetValue(this, null));
                string res = String.Empty;
                int i = 4;
                // Takes 62 characters, one byte out of every four, starting at index 4: k = 0
                // reads buf[4], k = 1 reads buf[8], and k = 61 reads buf[248]. The buffer
                // therefore needs at least 249 bytes, or indexing throws.
                for (int k = 0; k < 62; k++)
                {
                    res += ((char)buf[i]).ToString();
                    i += 4;
                }
                return res;
            }
        }

        /// <summary>
        /// The executing assembly is both the target that SelfRef is invoked on and the source of
        /// manifest resources in loadBasic.
        /// </summary>
        private Assembly self = Assembly.GetExecutingAssembly();
        private Type selfT = typeof(ManagedConnection);
        /// <summary>
        /// Each instance decrypts these strings as it is constructed. An exception from
        /// StringResources or DecryptBase therefore comes out of the constructor, and for the
        /// static instance out of type initialization.
        /// </summary>
        private string resStr1 = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609884));
        private string resStrMb = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609909));
        private string resStrIbm = LicenseCryptography.DecryptBase(StringResources.GetString(-1797598248));
        private string resStrIbmSrc = LicenseCryptography.DecryptBase(StringResources.GetString(-1797598273));
        private string resStrIMb = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609641));

        private MethodInfo SelfRef
        {
            get
            {
                // Looks up a public instance method taking one string on the runtime type of the
                // Assembly object, not on ManagedConnection. CrtImg invokes it on self and casts
                // the result to Stream.
                return self.GetType().GetMethod(resStrMb, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(String) }, null);
            }
        }

        private PropertyInfo SelfRefP
        {
            get
            {
                // Finds a non-public instance property of ManagedConnection by the name decrypted
                // into resStrIMb; _crtRes reads its value.
                return selfT.GetProperty(resStrIMb, BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        internal OrganizationResponse ExecuteMultipleRequest(ExecuteMultipleRequest emt)
        {
            return _organizationService.Execute(emt);
        }

        private static readonly object padlock = new object();
        /// <summary>
        /// Built with the constructor defaults and shared by every caller of Instance. Its Product
        /// is Undefined until assigned, and it still needs Init before use.
        /// </summary>
        private static readonly ManagedConnection instance = new ManagedConnection(eProduct.Undefined, eProductType.server);
        public static ManagedConnection Instance
        {
            get
            {
                return instance;
            }
        }

        public Titan.Settings.eProductType ProductType
        {
            get
            {
                return productType;
            }
            set
            {
                productType = value;
            }
        }

        public Titan.Settings.eProduct Product
        {
            get
            {
                return product;
            }
            set
            {
                product = value;
            }
        }

        public bool EnableLocalTMCache { get; set; }

        public ManagedConnection(Titan.Settings.eProduct inProduct = eProduct.Undefined, Titan.Settings.eProductType inProductType = eProductType.server)
        {
            // Starts as an empty list, so a read that comes before any assignment gets no null.
            LocalCachedSettings = new List<Titan.Settings.SettingsEntity>();
            product = inProduct;
            productType = inProductType;
        }

        /// <summary>
        /// These includes checks to relevant settings.
        /// These are essential to give us the type of license that is needed to access needed features
        /// </summary>
        private SKULicenseModelInfo _skuLicenseModelInfo;
        public SKULicenseModelInfo SKULicenseModelInfo
        {
            get
            {
                // Built once from the default model. MergeLicense then changes this same object,
                // because InitParameters returns this.
                if (_skuLicenseModelInfo == null)
                {
                    _skuLicenseModelInfo = SKULicenseModel.GetDefaultModel(string.Empty);
                }
                return _skuLicenseModelInfo;
            }
        }




        /// <summary>
        /// Merge remote configuration or license settings on top of default CRM response
        /// </summary>
        internal void MergeLicense()
        {
            try
            {
                // InitParameters is always this, so the null-conditional never short-circuits. If
                // context is still null, reading OrganisationName throws and the outer catch skips
                // the whole merge.
                var settings = Licensing.JSONLicensingRules.Rules(InitParameters?.OrganisationName);
                // The counter moves on only when an entry parses as a Guid, so added SKUs are
                // numbered without gaps. For example, ["x", g1, g2] gives g1 the suffix 1 and g2
                // the suffix 2.
                int ctr = 1;
                foreach (var item in settings.TeamMemberSKUs)
                {
                    // The per-item try lets one failed add leave the rest of the list to run.
                    try
                    {
                        Guid licenseSku;
                        if (Guid.TryParse(item, out licenseSku))
                        {
                            SKULicenseModelModification.AddTeamMemberSKUInfoToDefault(item,
                                                                                    string.Concat(StringResources.GetString(-1797593757), ctr),
                                                                                    InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            ctr++;
                        }
                    }
                    catch { }
                }

                // Reset so each list numbers its entries from 1 again.
                ctr = 1;
                foreach (var item in settings.SingleAssignmentIgnoreSKUs)
                {
                    try
                    {
                        Guid licenseSku;
                        if (Guid.TryParse(item, out licenseSku))
                        {
                            SKULicenseModelModification.AddSingleAssignmentIgnoreSKULicensesToDefault(item,
                                                                                    string.Concat(StringResources.GetString(-1797593757), ctr),
                                                                                    InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            ctr++;
                        }
                    }
                    catch { }
                }

                ctr = 1;
                foreach (var item in settings.KnownCommonSKULicenses)
                {
                    try
                    {
                        Guid licenseSku;
                        if (Guid.TryParse(item, out licenseSku))
                        {
                            SKULicenseModelModification.AddKnownCommonSKULicensesToDefault(item,
                                                                                    string.Concat(StringResources.GetString(-1797593757), ctr),
                                                                                    InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            ctr++;
                        }
                    }
                    catch { }
                }
                // These settings are passed through without Guid checks. Since they share the
                // outer try, an exception in one skips every later call, down to the last.
                SKULicenseModelModification.AddCRMSkuNameFilterToDefault(settings.CRMSkuNameFilter, InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                SKULicenseModelModification.AddKnownCRMSKUsToDefault(settings.KnownCRMSKUs, InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                SKULicenseModelModification.AddAccumulativePowAppPerAppSKUs(settings.AccumulativePowAppPerAppSKUs, InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);

                SKULicenseModelModification.AddCountPapalUserAsTeamMemberSetting(settings.CountPapalUserAsTeamMember, InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
            }
            catch { }
        }


        private Version _crmVersion;
        public Version CrmVersion
        {
            get
            {
                try
                {
                    // Only a successful response is cached. On failure the getter returns new
                    // Version(), which is 0.0, without storing it, so the next read asks the
                    // server again.
                    if (_crmVersion == null)
                    {
                        var ret = (Microsoft.Crm.Sdk.Messages.RetrieveVersionResponse)CrmCommunicator.Execute(new Microsoft.Crm.Sdk.Messages.RetrieveVersionRequest());
                        _crmVersion = new Version(ret.Version);
                    }
                    return _crmVersion;
                }
                catch { }
                return new Version();
            }
        }



        public string GraphTenantId { get; set; }

        #region "Graph Cache"

        public bool UseMsGraphCache { get; internal set; }

        /// <summary>
        /// It will only be instantiated if this logic is used, to avoid initialization costs.
        /// </summary>
        private MsGraphCache _msGraphCache;
        public MsGraphCache MsGraphCache
        {
            get
            {
                // Built on first read only. Product and the debugger are captured at that moment,
                // so changing Product later doesn't reach an existing cache.
                if (_msGraphCache == null)
                {
                    IDebugger dbg = null;
                    // A debugger is passed only while debugging is active; otherwise the cache
                    // gets null.
                    if (PerfectCoding.Debugger.DebuggingIsActive)
                    {
                        dbg = localDebugger ?? PerfectCoding.Debugger.UserDebugger.GetDebugger(StringResources.GetString(-1797599182), null);
                    }
                    // Retrieval goes through CrmCommunicator, which is this connection, so Init
                    // must already have run before the cache queries.
                    _msGraphCache = new MsGraphCache((Func<Microsoft.Xrm.Sdk.Query.QueryBase, Microsoft.Xrm.Sdk.EntityCollection>)(qb =>
                    {
                        return CrmCommunicator.RetrieveMultiple(qb);
                    }),
                                             (settingsName, settingsKey) =>
                                             {
                                                 // Ensure the settings entity exists before triggering upsert.
                                                 Titan.Settings.SettingsEntity.CreateOrRetrieveSettingsEntityCrmDirect(Titan.Settings.eProduct.GlobalSettings,
                                                                                             this,
                                                                                             InitParameters?.OrganisationName);
                                                 // Runs after the create-or-retrieve call above, so
                                                 // the GlobalSettings entity already exists when the
                                                 // upsert writes the key.
                                                 return Storage.CrmDataProvider.Titan.Settings.SimpleSettings.Upsert(Titan.Settings.eProduct.GlobalSettings,
                                                                                   settingsName,
                                                                                   this,
                                                                                   settingsKey);
                                             },
                                             Product,
                                             dbg,
                                             false);
                }
                return _msGraphCache;
            }
        }

        #endregion


        public void CreateDirectoryTree(string whatever)
        {
        }

        public Titan.Settings.SettingsEntity SettingsCache { get; set; }


        public void Init(IServiceProvider serviceProvider)
        {
            // The cast requires a plugin context; a workflow host has to use the IWorkflowContext
            // overload instead.
            context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory factory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Creates the service as context.UserId, so every later call runs with that user's
            // privileges; context has to be assigned first, as it is above.
            _organizationService = factory.CreateOrganizationService(context.UserId);
        }

        public void Init(IExecutionContext inContext, IOrganizationService inServiceProvider)
        {
            context = inContext;
            _organizationService = inServiceProvider;
        }

        /// <summary>
        /// Stores the workflow context as a plain IExecutionContext, so the rest of the class
        /// treats both hosts alike.
        /// </summary>
        public void Init(IWorkflowContext inContext, IOrganizationService inServiceProvider)
        {
            context = inContext;
            _organizationService = inServiceProvider;
        }

        /// <summary>
        /// The second argument is ignored.
        /// </summary>
        public string Fetch(string inFetchXml, object param)
        {
            return Fetch(inFetchXml);
        }

        public bool IsCrmOffline
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A fresh Guid per instance, which tells separate connections apart, including the shared
        /// static one.
        /// </summary>
        public Guid InstanceID = Guid.NewGuid();



        /// <summary>
        /// Each cache has its own timestamp and lock. The timestamps start at DateTime.MinValue,
        /// earlier than any real time, and the values start empty.
        /// </summary>
        internal DateTime _subscriptionNumbersCacheTimeStamp = DateTime.MinValue;
        internal object _subscriptionNumbersCacheLock = new object();
        internal Dictionary<Titan.Settings.eProduct, Int32> _subscriptionNumbersCache;

        internal DateTime _tenantIdCacheTimeStamp = DateTime.MinValue;
        internal object _tenantIdCacheLock = new object();
        internal string _tenantIdCache;


        List<Guid> _appModuleRoles;
        public List<Guid> AppModuleRoles
        {
            get
            {
                // Computed once. If the helper returns null the field stays null, so the next read
                // calls it again, and each such read returns a new empty list.
                if (_appModuleRoles == null)
                {
                    _appModuleRoles = LicenseHelperDotNet.GetAppendAppModuleRoles(this, null, null);
                }
                return _appModuleRoles ?? new List<Guid>();
            }
            private set
            {
                _appModuleRoles = value;
            }
        }

        List<Guid> _appModuleAndUnrelevantRoles;
        public List<Guid> AppModuleAndUnrelevantRoles
        {
            get
            {
                if (_appModuleAndUnrelevantRoles == null)
                {
                    Dictionary<Guid, string> internalParsed = new Dictionary<Guid, string>();
                    Dictionary<Guid, string> unrelevant = new Dictionary<Guid, string>();
                    // The helper fills the two dictionaries; only the keys of unrelevant are used
                    // here.
                    _appModuleAndUnrelevantRoles = LicenseHelperDotNet.GetAppendAppModuleRoles(this, internalParsed, unrelevant);
                    if (_appModuleAndUnrelevantRoles != null)
                    {
                        // Union also removes duplicates: returned roles {A, B} with unrelevant
                        // keys {B, C} give {A, B, C}.
                        _appModuleAndUnrelevantRoles = _appModuleAndUnrelevantRoles.Union(unrelevant.Keys).ToList();
                    }
                    else
                    {
                        _appModuleAndUnrelevantRoles = unrelevant?.Keys.ToList();
                    }
                }
                return _appModuleAndUnrelevantRoles ?? new List<Guid>();
            }
            private set
            {
                _appModuleAndUnrelevantRoles = value;
            }
        }

        internal List<User> _tmCountCache;

        private bool _enableUserCountCache;
        public bool EnableUserCountCache
        {
            get
            {
                return _enableUserCountCache;
            }
            set
            {
                // Both caches are cleared only when the value really changes, so setting the same
                // value again keeps cached counts.
                if (_enableUserCountCache != value)
                {
                    _userCountCache = new Dictionary<string, Tuple<List<string>, Dictionary<string, List<string>>>>();
                    _tmCountCache = null;
                    _enableUserCountCache = value;
                }
            }
        }

        /// <summary>
        /// Keyed by string, each entry holds the same tuple shape that GetCrmFullUserCount returns.
        /// </summary>
        internal Dictionary<string, Tuple<List<string>, Dictionary<string, List<string>>>> _userCountCache
            = new Dictionary<string, Tuple<List<string>, Dictionary<string, List<string>>>>();

        /// <summary>
        /// Separate from OrganizationId below, which reads context; this one stays Guid.Empty until
        /// set internally.
        /// </summary>
        public Guid OrganizationID { get; internal set; } = Guid.Empty;

        public List<string> GetCrmDomainNames(ManagedConnection inParsedConnection)
        {
            // Reads the flag from the connection passed in, not from this instance.
            if (!inParsedConnection.CrmExclusiveUserCounting)
            {
                return GetCrmDomainNames_Deprecated(inParsedConnection);
            }
            return LicenseHelperDotNet.GetCrmFullUserCount(inParsedConnection, 0, null).Item1;
        }

        public Tuple<List<string>, Dictionary<string, List<string>>> GetCrmDomainNamesPAPAL(ManagedConnection inParsedConnection)
        {
            if (!inParsedConnection.CrmExclusiveUserCounting)
            {
                // Pairs the older list with an empty dictionary, so callers always get a non-null
                // Item2 on this path.
                return new Tuple<List<string>, Dictionary<string, List<string>>>(GetCrmDomainNames_Deprecated(inParsedConnection),
                    new Dictionary<string, List<string>>());
            }
            return LicenseHelperDotNet.GetCrmFullUserCount(inParsedConnection, 0, null);

        }



        /// <summary>
        ///  GetCrmDomainNames - deprecated.
        /// </summary>
        /// <returns></returns>
        public List<string> GetCrmDomainNames_Deprecated(ManagedConnection inParsedConnection)
        {
            QueryExpression query = new QueryExpression(StringResources.GetString(-1797616682)) { ColumnSet = new ColumnSet(StringResources.GetString(-1797607387)) };

            // Two equality filters, one on false and one on 0, always limit which records are
            // counted.
            query.Criteria.AddCondition(StringResources.GetString(-1797599199), ConditionOperator.Equal, false);
            query.Criteria.AddCondition(StringResources.GetString(-1797599210), ConditionOperator.Equal, 0);

            // With role-only counting, an inner join keeps only records that have at least one
            // linked row.
            if (inParsedConnection.CountUsersWithSecurityRolesOnly)
            {
                // Joins on the same attribute name on both sides.
                LinkEntity link = new LinkEntity(StringResources.GetString(-1797616682),
                                                             StringResources.GetString(-1797599225),
                                                             StringResources.GetString(-1797598983),
                                                             StringResources.GetString(-1797598983),
                                                             JoinOperator.Inner)
                {
                    EntityAlias = StringResources.GetString(-1797598996)
                };
                // Excludes app-module roles only when there are some; an empty NotIn list is never
                // added.
                if (inParsedConnection.AppModuleRoles?.Count > 0)
                {
                    link.LinkCriteria.AddCondition
                        (StringResources.GetString(-1797607414),
                                 ConditionOperator.NotIn,
                                                                  inParsedConnection.AppModuleRoles.Select(a => (Object)a).ToArray());
                }
                query.LinkEntities.Add(link);
                // Without Distinct, a user linked through several roles would come back once per
                // matching row.
                query.Distinct = true;
            }
            // Records lacking the projected attribute add null entries, since GetAttributeValue
            // returns null for a missing attribute.
            return new List<string>(inParsedConnection.CrmCommunicator.RetrieveMultiple(query).Entities.Select(a => a.GetAttributeValue<string>(PerfectCoding.Splitter.InSplit("SqlpNpqqt"))));
        }

        /// <summary>
        /// When set in the global settings, only CRM users holding one or more
        /// security roles are counted.
        /// </summary>
        private bool? _countUsersWithSecurityRolesOnly;
        public bool CountUsersWithSecurityRolesOnly
        {
            get
            {
                if (_countUsersWithSecurityRolesOnly == null)
                {
                    try
                    {
                        // Set to false before the lookup, so a failed lookup leaves false cached
                        // and is not retried.
                        _countUsersWithSecurityRolesOnly = false;
                        // A missing setting is treated as an empty string before the Like
                        // comparison.
                        if (((SimpleSettings.RetrieveSingleSettingsKeyGlobal(
                            StringResources.GetString(-1797599010),
                            this,
                            StringResources.GetString(-1797599072))) ?? string.Empty)
                           .Like(StringResources.GetString(-1797607362)))
                        {
                            _countUsersWithSecurityRolesOnly = true;
                        }
                    }
                    catch
                    {
                    }
                }
                return _countUsersWithSecurityRolesOnly == true;
            }
            private set
            {
                _countUsersWithSecurityRolesOnly = value;
            }
        }

        public bool CrmExclusiveUserCounting
        {
            get
            {
                // Another name for the same flag, so both properties give the same answer.
                return CountUsersWithSecurityRolesOnly;
            }
        }

        /// <summary>
        /// Once set to true it stays true for the rest of the instance's life; nothing here sets it
        /// back.
        /// </summary>
        private bool useFetch_FallBack { get; set; } = false;  // when old fetch interface must be used due to CRM impl.

        public string Fetch_FallBack(string inFetchXml)
        {
            // Uses RetrieveMultiple with a FetchExpression and returns the XML of the result set.
            return ((ResultSet)_organizationService.RetrieveMultiple(new FetchExpression(inFetchXml))).OuterXml;
        }

        public string Fetch(string inFetchXml)
        {
            if (useFetch_FallBack)
            {
                return Fetch_FallBack(inFetchXml);
            }
            try
            {
                ExecuteFetchRequest request = new ExecuteFetchRequest() { FetchXml = inFetchXml };
                return ((ExecuteFetchResponse)_organizationService.Execute(request)).FetchXmlResult;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Only this error code switches paths. Any other fault is rethrown, and other
                // exception types pass through unhandled.
                if (ex?.Detail?.ErrorCode == -2147220715 /* Unexpected Fetch Error */)
                {
                    useFetch_FallBack = true;
                    return Fetch_FallBack(inFetchXml);
                }
                throw;
            }
        }

        internal string FetchAll(string inFetchXml)
        {
            if (useFetch_FallBack)
            {
                // Each page callback receives fetch XML and returns fetch XML through the fallback
                // path.
                return WebService.FetchAll.HandleFetchPaging(inFetchXml, qe =>
                {
                    return Fetch_FallBack(qe);
                });
            }
            try
            {
                return WebService.FetchAll.HandleFetchPaging(new ExecuteFetchRequest() { FetchXml = inFetchXml }, (er =>
                {
                    return _organizationService.Execute(er);
                })).FetchXmlResult;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (ex?.Detail?.ErrorCode == -2147220715 /* Unexpected Fetch Error */)
                {
                    useFetch_FallBack = true;
                    // Paging starts again from the original FetchXML, so pages read by the failed
                    // attempt are discarded.
                    return WebService.FetchAll.HandleFetchPaging(inFetchXml, (qe =>
                    {
                        return Fetch_FallBack(qe);
                    }));
                }
                throw;
            }
        }

        /// <summary>
        /// These methods forward straight to _organizationService and need Init to have run first.
        /// </summary>
        public Guid Create(Entity inEntity)
        {
            return _organizationService.Create(inEntity);
        }

        public void Delete(string entityName, Guid id)
        {
            _organizationService.Delete(entityName, id);
        }

        public OrganizationResponse Execute(OrganizationRequest inRequest)
        {
            return _organizationService.Execute(inRequest);
        }

        public Entity Retrieve(string entityName, Guid entityID, ColumnSet columns)
        {
            return _organizationService.Retrieve(entityName, entityID, columns);
        }

        public EntityCollection RetrieveMultiple(QueryBase inBase)
        {
            return _organizationService.RetrieveMultiple(inBase);
        }

        public void Update(Entity entity)
        {
            _organizationService.Update(entity);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            _organizationService.Associate(entityName, entityId, relationship, relatedEntities);
        }

        /// <summary>
        /// Returns this instance, so calls made through CrmCommunicator go to the same service.
        /// </summary>
        public ManagedConnection CrmCommunicator
        {
            get
            {
                return this;
            }
        }

        public ManagedConnection InitParameters
        {
            get
            {
                return this;
            }
        }

        public ManagedConnection GetBaseProvider()
        {
            return this;
        }

        public string PerUserFieldName
        {
            get
            {
                return String.Empty;
            }
        }

        public string ClientNameFromBootStrapper
        {
            get
            {
                return String.Empty;
            }
        }

        public string OrganisationFriendlyName
        {
            get
            {
                // Reads context, which is null until Init has run.
                return context.OrganizationName;
            }
        }

        public ManagedConnection User { get { return this; } }
        public ManagedConnection Identity { get { return this; } }

        public string Name { get { return String.Empty; } }

        public string OrganisationName { get { return context.OrganizationName; } }


        public Guid UserId
        {
            get
            {
                return context.UserId;
            }
        }

        public Guid OrganizationId
        {
            get
            {
                return context.OrganizationId;
            }
        }

        public ManagedConnection GetCurrentCrmUser() { return this; }

        public string DiscoveryWebServiceUrl { get { return String.Empty; } }

        internal string GetDiscoveryWebServiceUrl(bool p)
        {
            return DiscoveryWebServiceUrl;
        }

        public void DebugMsg(string inMsg)
        {

            // Messages are dropped without notice when no debugger is set.
            if (localDebugger != null)
            {
                localDebugger.Information(inMsg);
            }
        }

        /// <summary>
        /// The constructor sets an empty list, but the setter accepts any value, null included.
        /// </summary>
        public List<Titan.Settings.SettingsEntity> LocalCachedSettings { get; set; }

        public void ClearEntityCache()
        {
        }

        public MetaDataCollection GetMetaDataReadAll(object inParam)
        {
            return new MetaDataCollection();
        }

        object crtImg = null;
        private object CrtImg
        {
            get
            {
                // Built on first read. If loadBasic in the catch also throws, crtImg stays null
                // and the next read tries again.
                if (crtImg == null)
                {
                    try
                    {
                        // Builds the type name from three strings and creates an instance of it,
                        // passing the Stream returned by invoking SelfRef on self with resStr1.
                        crtImg = System.Activator.CreateInstance(System.Type.GetType(resStrIbm + StringResources.GetString(-1797613665) + resStrIbmSrc), (Stream)SelfRef.Invoke(self, new object[] { resStr1 }));
                    }
                    catch
                    {
                        crtImg = loadBasic();
                    }
                }
                return crtImg;
            }
        }

        private object loadBasic()
        {
            // Builds the same type, but reads the stream with GetManifestResourceStream on self.
            return System.Activator.CreateInstance(System.Type.GetType(resStrIbm + StringResources.GetString(-1797613665) + resStrIbmSrc), self.GetManifestResourceStream(resStr1));
        }

    }
}

/*
 * Serves Graph user and license data from a team-member cache item instead of calling Graph on
 * each request. The Graph tenant id comes from settings through the injected reader: the global
 * scope is tried first, then the product scope. While no id is found, the lookup is repeated at
 * most once per hour. The TeamMemberCache property builds, drops, stores or verifies that cache
 * item on each access, and all user and license methods go through it. CreateCache is handed to
 * the item as a callback, and a flag keeps it from running inside itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.Titan.Settings;

namespace Storage.MSGraphAPI
{
    public class MsGraphCache : IGraphApi
    {
        /// <summary>
        /// Settings scope used to look up the tenant id when the global setting is blank.
        /// </summary>
        private eProduct _product = eProduct.GlobalSettings;
        /// <summary>
        /// Time of the last tenant id lookup; MinValue lets the first lookup run at once.
        /// </summary>
        DateTime LastTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Minutes to wait before retrying a tenant id lookup that found nothing.
        /// </summary>
        int _waitMinutes = 60;

        public MsGraphCache(
            Func<QueryBase, Microsoft.Xrm.Sdk.EntityCollection> inDataReader,
            Func<string, string, bool> inSettingsWriter,
            eProduct inProduct = eProduct.GlobalSettings,
            IDebugger debug = null,
            bool inFireAndForget = false)
        {
            // Both delegates are required; they are also passed on to every TeamMemberCacheItem
            // built later.
            _readData = inDataReader ?? throw new ArgumentNullException(nameof(inDataReader), "Cant Handle This Request");
            _writeData = inSettingsWriter ?? throw new ArgumentNullException(nameof(inSettingsWriter), "Cant Handle This Request");

            _product = inProduct;
            _debugger = debug;
            FireAndForget = inFireAndForget;
        }

        Action<string> _graphMessageSink = null;
        /// <summary>
        /// The setter pushes the sink to an existing cache item, and the TeamMemberCache getter
        /// copies it again on every access.
        /// </summary>
        public Action<string> GraphMessageSink
        {
            set
            {
                this._graphMessageSink = value;
                if (_teamMemberCache != null)
                    _teamMemberCache.GraphMessageSink = _graphMessageSink;
            }
            get
            {
                return this._graphMessageSink;
            }
        }

        private bool _fireAndForget = false;
        public bool FireAndForget
        {
            get
            {
                return _fireAndForget;
            }
            set
            {
                _fireAndForget = value;
            }
        }

        public void SetAlternativeDebugger(IDebugger debug)
        {
            if (debug != null)
                this._debugger = debug;
        }

        /// <summary>
        /// Always false; no user is treated as read-only here.
        /// </summary>
        public bool UserIsReadOnlyUsers(string inUpn) => false;

        public List<User> GetTeamMembersInCrm(
            ManagedConnection inParsedConnection = null,
            bool inCreateUserOverview = false,
            IEnumerable<User> inTMCache = null,
            Dictionary<Guid, string> inRelevantRoles = null)
        {
            return LoadTeamMembers(inParsedConnection, inCreateUserOverview, inRelevantRoles);
        }

        internal List<User> LoadTeamMembers(
            ManagedConnection inParsedConnection = null,
            bool inCreateUserOverview = false,
            Dictionary<Guid, string> inRelevantRoles = null)
        {
            var debugger = this._debugger;
            List<User> retVal = null;
            try
            {
                if(inCreateUserOverview)
                {
                    retVal = TeamMemberCache.AAD_UPNs;
                }
                else
                {
                    retVal = TeamMemberCache.TeamMembersUPNs;
                }

                if (inParsedConnection != null)
                {
                    var upns = inParsedConnection.GetCrmDomainNames(inParsedConnection).Select(u => u.ToLower()).ToList();
                    if (debugger != null)
                        debugger.Information("CRM Domains Found:  - " + upns?.Count);
                    if (Debugger.DebuggingIsActive && debugger != null)
                        debugger.Information("CRM Domains Found:  - " + upns?.Count + " : ");
                    
                    // Index [1] takes the text after the first '@'. A UPN without '@' throws here,
                    // so the catch returns the list that was assigned before filtering.
                    if (inCreateUserOverview)
                        retVal = TeamMemberCache.AAD_UPNs.Where(u => upns.Contains(u.userPrincipalName.Split(new char[] { '@' })[1].ToLower())).ToList();
                    else
                        retVal = TeamMemberCache.TeamMembersUPNs.Where(u => upns.Contains(u.userPrincipalName.Split(new char[] { '@' })[1].ToLower())).ToList();

                    if (Debugger.DebuggingIsActive && debugger != null)
                        debugger.Information(retVal?.Count() + " Team Members Found Located on relevant domain(s)");
                }

                return retVal;
            }
            catch(Exception exTeamMemberDomainNotFound)
            {
                if(Debugger.DebuggingIsActive && debugger != null)
                    debugger.Error("GetTeamMembersInCrmPriv", exTeamMemberDomainNotFound);
            }
            return retVal;
        }

        public bool Enabled
        {
            get
            {
                try
                {
                    // A malformed tenant id setting makes Guid.Parse throw inside GraphTenantId,
                    // and this catch turns that into false.
                    return GraphTenantId != Guid.Empty;
                }
                catch
                { }
                return false;
            }
        }

        Func<QueryBase, Microsoft.Xrm.Sdk.EntityCollection> _readData = null;
        Func<string, string, bool> _writeData = null;
        private IDebugger _debugger = null;


        Guid? _graphTenantId = null;
        public Guid GraphTenantId
        {
            get
            {
                // The lookup runs only while no id is cached; once an id is parsed, it is kept for
                // the life of the object.
                if (!_graphTenantId.HasValue)
                {
                    // Throttle: if a lookup at 10:00 found nothing, calls before 11:00 return
                    // Guid.Empty without reading settings.
                    if (LastTimeStamp.AddMinutes(_waitMinutes) > DateTime.UtcNow)
                        return _graphTenantId ?? Guid.Empty;

                    // The timestamp is set before the read, so a failing read is throttled too.
                    LastTimeStamp = DateTime.UtcNow;

                    var graphTenantId = SimpleSettings.RetrieveWithDebugger<string>(eProduct.GlobalSettings, SimpleSettings.eSettings.GraphTenantId.ToString(), _readData, string.Empty, _debugger);
                    if (string.IsNullOrWhiteSpace(graphTenantId) && _product != eProduct.GlobalSettings)
                        graphTenantId = SimpleSettings.RetrieveWithDebugger<string>(_product, SimpleSettings.eSettings.GraphTenantId.ToString(), _readData, string.Empty, _debugger);

                    if (!string.IsNullOrWhiteSpace(graphTenantId))
                        _graphTenantId = Guid.Parse(graphTenantId);
                    else
                        _graphTenantId = null;
                }

                if (_graphTenantId.HasValue)
                    return _graphTenantId.Value;
                return Guid.Empty;
            }
        }

        MsGraphAPI _msGraphApi = null;
        /// <summary>
        /// Built on first use with the Licensing scope and the tenant id known at that moment;
        /// later changes to the id do not reach it.
        /// </summary>
        private MsGraphAPI GraphApi()
        {
            if (_msGraphApi == null)
            {
                _msGraphApi = new MsGraphAPI(
                    GraphTenantId, 
                    null,
                    _debugger,
                    false,
                    MsGraphAPI.Scope.Licensing);
            }

            return _msGraphApi;
        }

        /// <summary>
        /// The item gets RunCreateCache so it can start a rebuild, and DebuggingHandle so it always
        /// reads the current debugger, which SetAlternativeDebugger may replace.
        /// </summary>
        private TeamMemberCacheItem CreateNewTeamMemberCache()
        {
            return new TeamMemberCacheItem(
                RunCreateCache,
                this._readData,
                this._writeData,
                this.GraphTenantId,
                this.GraphMessageSink,
                DebuggingHandle
                );
        }

        private TeamMemberCacheItem _teamMemberCache = null;
        public TeamMemberCacheItem TeamMemberCache
        {
            get
            {
                if (_teamMemberCache != null)
                {
                    _teamMemberCache.GraphMessageSink = GraphMessageSink;

                    // An item found neither in ABS nor in CRM is dropped two minutes after
                    // creation, so it gets rebuilt. For example, an item created at 10:00 is
                    // replaced on an access at 10:03.
                    if (!_teamMemberCache.ExistsInABS && !_teamMemberCache.ExistsInCrm)
                    {
                        if (_teamMemberCache.CreatedOn.AddMinutes(2d) < DateTime.UtcNow)
                        {
                            _teamMemberCache = null;
                        }
                    }
                }

                if (_teamMemberCache == null)
                {
                    _teamMemberCache = this.CreateNewTeamMemberCache();
                    // For a new item: if it is in ABS but not CRM, its cipher is saved to the
                    // MSGraphLicenseSKUCache setting. If it is in neither, it waits for a build.
                    // If it is in CRM, it is verified.
                    if (!_teamMemberCache.ExistsInCrm)
                    {
                        if (_teamMemberCache.ExistsInABS)
                        {
                            _writeData?.Invoke(SimpleSettings.eSettings.MSGraphLicenseSKUCache.ToString(), _teamMemberCache.Base64Cipher);
                            return _teamMemberCache;
                        }
                        else
                        {
                            _teamMemberCache.AwaitCache(this._writeData, FireAndForget);
                            return _teamMemberCache;
                        }
                    }
                    else
                    {
                        _teamMemberCache.VerifyCache(_writeData, FireAndForget);
                    }
                }
                else
                {
                    // An item that is kept is verified again on every access, so reading this
                    // property can trigger writes.
                    _teamMemberCache.VerifyCache(_writeData, FireAndForget);
                }

                return _teamMemberCache;
            }
        }

        public SkuLicense SkuLicense(SKULicenseModelInfo ActiveLicenseModel)
        {
            // Goes through TeamMemberCache, so asking for the license may create or verify the
            // cache first.
            return TeamMemberCache.SkuLicense;
        }

        /// <summary>
        /// Reentry guard: while a build is running, further CreateCache calls return null at once.
        /// </summary>
        bool _createCacheIsActive = false;
        public AzureFunctions.JSONGraphCacheResponse CreateCache()
        {
            if (_createCacheIsActive)
                return null;

            AzureFunctions.JSONGraphCacheResponse graphResponse = null;
            string azfResponse = string.Empty;

            try
            {
                this._createCacheIsActive = true;
                this._debugger?.Information("Creating Cache");
                // azfResponse receives any error text from the build, and the finally block logs
                // it.
                graphResponse = AzureAsyncTeamMemberCacheInterop.BuildCache(this.GraphTenantId, this.FireAndForget, out azfResponse);
                return graphResponse;
            }
            finally
            {
                // Outcome is logged in priority order: error text first, then a null response,
                // otherwise success.
                if (!string.IsNullOrWhiteSpace(azfResponse))
                    this._debugger?.Information("Could not create Cache [AZF Error] " + azfResponse);
                else if (graphResponse == null)
                    this._debugger?.Information("Could not create Cache [No Data Returned]");
                else
                    this._debugger?.Information("Created Cache - ReRun Verification!");

                // Cleared in finally so a build that throws does not block later builds.
                this._createCacheIsActive = false;
            }
        }
 
        /// <summary>
        /// The list narrows the result to those UPNs; the overload below passes null to get all
        /// users.
        /// </summary>
        public UserCollection GetUsers(List<string> crmUpns)
        {
            return new UserCollection() { Users = this.TeamMemberCache.GetUsers(crmUpns) };
        }

        public UserCollection GetUsers()
        {
            return new UserCollection() { Users = this.TeamMemberCache.GetUsers(null) };
        }

        /// <summary>
        /// Wraps CreateCache as a parameterless callback for the cache item and discards the
        /// response.
        /// </summary>
        private void RunCreateCache()
        {
            CreateCache();
        }

        /// <summary>
        /// Returns the debugger at call time, not the one set when the item was created.
        /// </summary>
        private IDebugger DebuggingHandle()
        {
            return this._debugger;
        }
    }
}

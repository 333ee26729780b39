/*
 * Holds a cached list of directory users and their license counts. At construction it is loaded
 * from a cipher string kept in a CRM global setting, and it falls back to a blob-store copy when
 * the CRM copy is older than ForceRefreshPeriodHours; a newer blob copy is also written back to
 * CRM. VerifyCache judges freshness. Past a day it starts a background refresh (AwaitCache →
 * UpdateFromRemote: rebuild remotely, reread the blob, write it to CRM). Past GracePeriodHours it
 * grants a grace window whose timestamp is shared through CRM, and once that window ends it
 * empties the user list. UpdateSelf is the one place that copies a loaded item into this object.
 * User models a Graph user, with CRM-style field lookup and service-plan matching, and
 * UserCollection reads one page of users.
 */
namespace Storage.MSGraphAPI
{
    using Storage.CrmDataProvider.PerfectCoding;
    using Storage.CrmDataProvider.Titan.Settings;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;

    [DataContract]
    public partial class TeamMemberCacheItem
    {
        /// <summary>
        /// Name of the CRM global setting that stores the cache's cipher string.
        /// </summary>
        public const string CacheSettingsName = "GraphCacheTM";

        /// <summary>
        /// 336 hours (14 days): the age past which VerifyCache enters the grace branch.
        /// </summary>
        public const int GracePeriodHours = 24 * 14;

        /// <summary>
        /// The same span serves as the length of the grace timestamp set by GrantGrace, and as the
        /// age past which the constructor checks the blob store.
        /// </summary>
        public const int ForceRefreshPeriodHours = 24; // refresh every day if server reachable, and cache has expired

        /// <summary>
        /// Kept so that GrantGrace can read the CRM setting again long after construction.
        /// </summary>
        Func<Microsoft.Xrm.Sdk.Query.QueryBase, Microsoft.Xrm.Sdk.EntityCollection> _dataReader;

        /// <summary>
        /// Asks the remote side to rebuild the cache. UpdateFromRemote calls it before rereading
        /// the blob.
        /// </summary>
        Action _updateGraphRequestHandler;

        /// <summary>
        /// Writes (setting name, value) into CRM. The constructor and GrantGrace ignore its result.
        /// </summary>
        Func<string, string, bool> _settingsWriter;

        static readonly DataContractSerializer _dcs = new DataContractSerializer(typeof(AzureFunctions.AFTeamMemberCacheItem));

        public Action<string> GraphMessageSink { get; set; }

        /// <summary>
        /// Both the factory and what it returns may be null, which is why every call uses
        /// ?.Invoke()?.
        /// </summary>
        Func<IDebugger> _debug;

        /// <summary>
        /// All loading happens here. If neither CRM nor the blob yields an item, the fields keep
        /// their initializers: CreatedOn is the local now, so VerifyCache does not immediately
        /// treat the empty cache as out of date.
        /// </summary>
        public TeamMemberCacheItem(Action inUpdateGraphRequestHandler, Func<Microsoft.Xrm.Sdk.Query.QueryBase, Microsoft.Xrm.Sdk.EntityCollection> inCrmDataReader
            , Func<string, string, bool> inSettingsWriter, Guid inTenantId, Action<string> inGraphMessageSink, Func<IDebugger> debug = null)
        {
            _dataReader = inCrmDataReader;
            _debug = debug;

            _updateGraphRequestHandler = inUpdateGraphRequestHandler;
            TenantId = inTenantId;
            _settingsWriter = inSettingsWriter;
            GraphMessageSink = inGraphMessageSink;

            //******** Create Cache From CRM and Blob

            // get CRM cached Data
            _debug?.Invoke()?.Information("Read CRM Cache");
            // Yields an empty string when the setting is missing, which skips the CRM load.
            var email = SimpleSettings.RetrieveWithDebuggerProvider<string>(eProduct.GlobalSettings, CacheSettingsName, inCrmDataReader, String.Empty, debug);
            bool inCrmCache = true;
            bool inBlobCache = false;
            AzureFunctions.AFTeamMemberCacheItem tmcCRM = null;
            AzureFunctions.AFTeamMemberCacheItem tmcBLOB = null;
            AzureFunctions.AFTeamMemberCacheItem tmctmp = null;

            // Try reading CRM Cahce
            if (!string.IsNullOrWhiteSpace(email))
            {
                _debug?.Invoke()?.Information("CRM Cache String exists");

                try
                {
                    // Any load failure is swallowed, leaving tmcCRM null so that the blob path
                    // below gets tried.
                    tmcCRM = AzureFunctions.AFTeamMemberCacheItem.Load(email, true);
                    inCrmCache = true;

                    _debug?.Invoke()?.Information("CRM Cache :" + (tmcCRM == null ? "null" : $", CreatedOn: {tmcCRM.CreatedOn}"));
                }
                catch
                {
                    _debug?.Invoke()?.Information("Serialization issue");
                }
            }

            // tmctmp is the copy that ends up applied. It starts as the CRM copy and is replaced
            // only by a strictly newer blob copy.
            tmctmp = tmcCRM;

            // is CRM cache old?
            if ((tmcCRM?.CreatedOn ?? DateTime.MinValue).AddHours(ForceRefreshPeriodHours) < DateTime.UtcNow)
            {
                _debug?.Invoke()?.Information("Check blob cache");

                // try using blob cahce instead
                tmcBLOB = ReadBlobCache();
                inBlobCache = tmcBLOB != null;

                _debug?.Invoke()?.Information("Blob Cache :" + (tmcBLOB == null ? "null" : $", CreatedOn: {tmcBLOB.CreatedOn}"));

                // A null blob copy counts as MinValue and never wins; equal timestamps keep the
                // CRM copy.
                if ((tmcBLOB?.CreatedOn ?? DateTime.MinValue) > (tmcCRM?.CreatedOn ?? DateTime.MinValue))
                {
                    _debug?.Invoke()?.Information("Write Blob to CRM");

                    tmctmp = tmcBLOB;
                    // Storing the blob's cipher in CRM lets other instances load this copy on
                    // their next construction without using the blob store.
                    email = tmcBLOB.Base64Cipher;
                    _settingsWriter?.Invoke(CacheSettingsName, email);

                    _debug?.Invoke()?.Information("Wrote CRM Cache");
                }
            }

            //******** Verify Cache Update
            if (tmctmp != null)
            {
                // UpdateSelf runs only when some copy was loaded.
                UpdateSelf(tmctmp, inCrmCache, inBlobCache);
            }
        }

        /// <summary>
        /// Selects the tenant's cache in ReadBlobCache.
        /// </summary>
        public Guid TenantId { get; set; }

        /// <summary>
        /// Set by UpdateSelf: whether the applied copy was found in, or written to, CRM.
        /// </summary>
        public bool ExistsInCrm { get; set; }

        public bool ExistsInABS { get; set; }

        /// <summary>
        /// Both age checks, in the constructor and in VerifyCache, measure from this value. A
        /// loaded copy overwrites it.
        /// </summary>
        [DataMember]
        public DateTime CreatedOn { get; internal set; } = DateTime.Now;

        /// <summary>
        /// MinValue means no grace has been set yet, and GrantGrace acts only in that state.
        /// </summary>
        [DataMember]
        public DateTime GraceTimeStamp { get; internal set; } = DateTime.MinValue;

        /// <summary>
        /// Backing list. It is null until a copy is loaded, and VerifyCache replaces it with an
        /// empty list once grace has expired.
        /// </summary>
        [DataMember]
        internal List<User> _aadUPNs { get; set; }

        [DataMember]
        public SkuLicense SkuLicense { get; internal set; } = new SkuLicense { OtherLicenseCount = 0, TeamLicenseCount = 0 };

        /// <summary>
        /// The cipher text of the applied copy, in the form stored in the CRM setting; it is null
        /// until UpdateSelf runs.
        /// </summary>
        public string Base64Cipher { get; private set; }

        /// <summary>
        /// Never returns null. When the field is null, each access returns a new empty list, so
        /// anything added to that list is lost.
        /// </summary>
        public List<User> AAD_UPNs
        {
            get
            {
                if (this._aadUPNs == null)
                {
                    return new List<User>();
                }
                return _aadUPNs;
            }
        }

        /// <summary>
        /// Builds a new filtered list on every access.
        /// </summary>
        public List<User> TeamMembersUPNs => AAD_UPNs.Where(_ => _.IsTeamMember).ToList();


        /// <summary>
        /// Replaces the cached state as a whole. The user list is assigned by reference, so this
        /// object and tmci share the same List instance.
        /// </summary>
        internal void UpdateSelf(AzureFunctions.AFTeamMemberCacheItem tmci, bool inCrm, bool inABS)
        {
            this._aadUPNs = tmci.AadUsers;
            this.CreatedOn = tmci.CreatedOn;
            this.SkuLicense = tmci.SkuLicense;
            this.ExistsInCrm = inCrm;
            this.ExistsInABS = inABS;
            this.Base64Cipher = tmci.Base64Cipher;
            this.GraceTimeStamp = tmci.GraceTimeStamp;
        }

        /// <summary>
        /// Any exception is logged and null is returned, so callers treat a failed read the same as
        /// an absent blob cache.
        /// </summary>
        internal AzureFunctions.AFTeamMemberCacheItem ReadBlobCache()
        {
            AzureFunctions.AFTeamMemberCacheItem result = null;

            try
            {

                this._debug?.Invoke()?.Information("AzureSyncConnection");

                result = AzureAsyncTeamMemberCacheInterop.GetCache(this.TenantId);

                this._debug?.Invoke()?.Information("Team Member Cache Read");

            }
            catch (Exception ex)
            {
                this._debug?.Invoke()?.Error("Error in Read blob", ex);
            }
            return result;
        }

        /// <summary>
        /// Time of the last refresh started by AwaitCache. Its MinValue start lets the first call
        /// through.
        /// </summary>
        DateTime awaitCacheTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Two independent age checks run in order. Example: at 2 days old, a refresh starts and
        /// true is returned. At 15 days old (over 336 hours), a refresh starts and the grace branch
        /// also runs; its result decides the return value.
        /// </summary>
        public bool VerifyCache(Func<string, string, bool> updateSettingsHandler = null, bool FireAndForget = false)
        {
            if (this.CreatedOn.AddHours(ForceRefreshPeriodHours) < DateTime.UtcNow)
            {
                _debug?.Invoke()?.Information($"Cache run out of date, {this.CreatedOn}, {ForceRefreshPeriodHours}");

                this.GraphMessageSink?.Invoke("Updating /users cache from server");
                this.AwaitCache(updateSettingsHandler, FireAndForget);
            }

            // Both checks measure from CreatedOn, so a cache older than 14 days also passed the
            // first check above.
            if (this.CreatedOn.AddHours(GracePeriodHours) < DateTime.UtcNow)
            {
                _debug?.Invoke()?.Information($"Cache running Grace, {this.CreatedOn}, {GracePeriodHours}");

                // gtsTmp is read before GrantGrace and read again only when GrantGrace returns
                // true.
                var gtsTmp = GraceTimeStamp;

                // A true result means this instance set a new shared grace timestamp, so another
                // refresh is requested; AwaitCache's 15-minute throttle may drop it.
                if (this.GrantGrace())
                {
                    gtsTmp = GraceTimeStamp;
                    this.AwaitCache(updateSettingsHandler, FireAndForget);
                }
                // GrantGrace sets the stamp to now + 24 hours, and this test adds another 24, so
                // the cache stays usable for about 48 hours after grace is granted before the list
                // is emptied.
                if (gtsTmp.AddHours(ForceRefreshPeriodHours) < DateTime.UtcNow)
                {
                    _debug?.Invoke()?.Information($"Cache running Grace, {GraceTimeStamp}, {ForceRefreshPeriodHours}");

                    this.GraphMessageSink?.Invoke("Updating /users cache has aborted users may not be ready");
                    // Emptying the list makes TeamMembersUPNs and GetUsers return nothing, and
                    // false reports the cache as unusable.
                    this._aadUPNs = new List<User>();
                    return false;
                }
                else
                {
                    this.GraphMessageSink?.Invoke("Older Updated /users cache in use");
                    return true;
                }
            }

            this.GraphMessageSink?.Invoke($"in use /users cache {this.CreatedOn}");


            return true;
        }

        /// <summary>
        /// Acts only while GraceTimeStamp is MinValue; otherwise it returns false and changes
        /// nothing. On the first call it stamps now + ForceRefreshPeriodHours locally and rereads
        /// the CRM copy. If that copy carries no stamp, this stamp is written into it and true is
        /// returned. Otherwise the CRM stamp is adopted and false is returned, so every instance
        /// shares one window.
        /// </summary>
        private bool GrantGrace()
        {
            this._debug?.Invoke()?.Information("Granting Grace");

            if (this.GraceTimeStamp == DateTime.MinValue)
            {
                this._debug?.Invoke()?.Information($"granting grace period essentially resetting timer");
                // add a grace period, this will be persisted either locally or in crm as appropriate
                this.GraceTimeStamp = DateTime.UtcNow.AddHours(ForceRefreshPeriodHours);

                // get CRM cached Data
                var email = SimpleSettings.RetrieveWithDebuggerProvider<string>(eProduct.GlobalSettings, CacheSettingsName, this._dataReader, String.Empty, _debug);
                AzureFunctions.AFTeamMemberCacheItem tmcCRM = null;

                // Try reading CRM Cahce
                if (!string.IsNullOrWhiteSpace(email))
                {
                    this._debug?.Invoke()?.Information("CRM Cache String exists");

                    try
                    {
                        // A load failure leaves tmcCRM null.
                        tmcCRM = AzureFunctions.AFTeamMemberCacheItem.Load(email, true);
                    }
                    catch
                    {
                    }
                }

                // if null we are looking for new cache so all servers write new Grace timestamp
                if (tmcCRM.GraceTimeStamp == DateTime.MinValue)
                {
                    tmcCRM.GraceTimeStamp = this.GraceTimeStamp;
                    // Saving the stamped copy back to the CRM setting lets other instances adopt
                    // this same timestamp.
                    this._settingsWriter?.Invoke(CacheSettingsName, tmcCRM.Save());
                    return true;
                }

                // Another instance stamped first, so its time replaces the local one.
                this.GraceTimeStamp = tmcCRM.GraceTimeStamp;
                this._debug?.Invoke()?.Information("Using time from CRM only: " + tmcCRM.GraceTimeStamp);
            }
            return false;
        }

        /// <summary>
        /// Returns the team members, filtered by the given user names when supplied
        /// </summary>
        /// <returns></returns>
        public List<User> GetUsers(List<string> inUserNames = null)
        {
            if (TeamMembersUPNs == null)
            {
                _debug?.Invoke()?.Information("TeamMembersUPNs is null, returning empty list");
                if (inUserNames != null)
                {
                    var tmp = new List<User>();
                    // With no cache, each requested name becomes a User carrying a fixed
                    // placeholder id.
                    tmp.AddRange(inUserNames.Select(_ => new User { id = "initialized-from-call-site", userPrincipalName = _ }));
                    return tmp;
                }
                return new List<User>();
            }
            else
            {
                if (inUserNames == null)
                {
                    // The list comes from TeamMembersUPNs, so it is a new list, not the cached
                    // one.
                    return TeamMembersUPNs;
                }
                // Matching is an exact, case-sensitive comparison of userPrincipalName. The output
                // keeps cache order, drops requested names that are not cached, and does not
                // repeat users when a name is requested more than once.
                return new List<User>(TeamMembersUPNs.Where(_ => inUserNames.Any(u => u == _.userPrincipalName)));
            }
        }

        /// <summary>
        /// If we do not need the cache do not call this.
        /// Calling this refreshes the cache from the remote source in the background.
        /// a timestamp prevents repeated calls within 15 minutes
        /// </summary>
        internal void AwaitCache(Func<string, string, bool> inSettingsWriter = null, bool inFireAndForget = false)
        {
            // Returns without waiting for the refresh in either branch. Exceptions inside the
            // tasks are not observed here.
            this._debug?.Invoke()?.Information("AwaitCache ");

            // Avoid hammering GRAPH
            if (awaitCacheTimeStamp.AddMinutes(15) < DateTime.UtcNow)
            {
                try
                {
                    // Stamped before the task starts, so a refresh that fails still blocks retries
                    // for 15 minutes.
                    this.awaitCacheTimeStamp = DateTime.UtcNow;
                    if (inFireAndForget)
                    {
                        Task.Run(() =>
                        {
                            this.GraphMessageSink?.Invoke("Initiating Fire and Forget Async Update");

                            this.GraphMessageSink?.Invoke(this.UpdateFromRemote(inSettingsWriter));

                            this.GraphMessageSink?.Invoke("Closing Async Update");
                        });
                    }
                    else
                    {
                        // Unlike the fire-and-forget branch, this one chains the update as a
                        // continuation after a logging task; in both branches the update runs off
                        // the calling thread.
                        Task.Run(() =>
                        {
                            this.GraphMessageSink?.Invoke("Initiating Async Update");
                        }).ContinueWith(_ =>
                        {
                            this.GraphMessageSink?.Invoke(this.UpdateFromRemote(inSettingsWriter));

                            this.GraphMessageSink?.Invoke("Closing Async Update");
                        });
                    }
                }
                finally
                {
                    this._debug?.Invoke()?.Information("AwaitCache Completed");
                }
            }
        }

        /// <summary>
        /// Has the remote function rebuild the cache, then takes the rebuilt copy from the blob
        /// store and writes it to CRM. Returns the message for the sink.
        /// </summary>
        internal string UpdateFromRemote(Func<string, string, bool> inSettingsWriter)
        {
            // The rebuild has to finish before the blob read, or the read returns the previous
            // copy.
            _updateGraphRequestHandler?.Invoke();
            var tmcBLOB = ReadBlobCache();
            if (tmcBLOB == null)
                return "Updating /users cache failed, no cache in the blob store";

            // A null writer, or a false result from it, records ExistsInCrm as false. The blob is
            // always marked as the source.
            bool inCrm = inSettingsWriter?.Invoke(CacheSettingsName, tmcBLOB.Base64Cipher) ?? false;
            UpdateSelf(tmcBLOB, inCrm, true);
            return $"Updated /users cache {this.CreatedOn}";
        }
    }

    [DataContract]
    public class User
    {
        public User() {}

        /// <summary>
        /// The initializer runs only on construction. Deserialization skips initializers, so a
        /// stored user without this member reads as false.
        /// </summary>
        [DataMember]
        public bool IsTeamMember { get; set; } = true;

        /// <summary>
        /// This is not a data member, and initializers are skipped during deserialization, so after
        /// a cast it is null rather than empty.
        /// </summary>
        public Dictionary<string, bool> LicenseNamesCrmRelevant { get; set; } = new Dictionary<string, bool>();

        public List<UserRole> UserRoles { get; set; } = new List<UserRole>();


        /// <summary>
        /// A single serializer instance is shared by every cast.
        /// </summary>
        static System.Runtime.Serialization.Json.DataContractJsonSerializer roSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(User));

        /// <summary>
        /// Maps CRM-style column names to user values. The last entry joins the names of licenses
        /// flagged true with commas: for example {A:true, B:false, C:true} gives "A,C".
        /// </summary>
        public static Dictionary<string, Func<User, object>> CrmMapping = new Dictionary<string, Func<User, object>>
        {
            {"assignedUsers.userPrincipalName", (t) => t.userPrincipalName },
            {"assignedUsers.id", (t) => t.id },
            {"assignedUsers.businessPhones", (t) => t.businessPhones },
            {"assignedUsers.displayName", (t) => t.displayName },
            {"assignedUsers.givenName", (t) => t.givenName },
            {"assignedUsers.jobTitle", (t) => t.jobTitle },
            {"assignedUsers.mail", (t) => t.mail },
            {"assignedUsers.mobilePhone", (t) => t.mobilePhone},
            {"assignedUsers.officeLocation", (t) => t.officeLocation},
            {"assignedUsers.preferredLanguage", (t) => t.preferredLanguage },
            {"assignedUsers.surname", (t) => t.surname },
            {"assignedUsers.IsTeamMember", (t) => t.IsTeamMember },
            {StringResources.GetString(-1797594830), (t) => string.Join(",",t.LicenseNamesCrmRelevant.Where(_ => _.Value).Select(_ => _.Key)) },

        };

        /// <summary>
        /// Only [DataMember] properties are read. id, displayName, mail and the other unmarked
        /// fields stay null, so Id is Guid.Empty for users cast this way.
        /// </summary>
        public static explicit operator User(string inJson)
        {
            return (User)roSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));
        }

        public string odatacontext { get; set; }
        public string id { get; set; }
        public List<object> businessPhones { get; set; }
        public string displayName { get; set; }
        public string givenName { get; set; }
        public object jobTitle { get; set; }
        public string mail { get; set; }
        public object mobilePhone { get; set; }
        public object officeLocation { get; set; }
        public object preferredLanguage { get; set; }
        public string surname { get; set; }
        [DataMember]
        public string userPrincipalName { get; set; }
        [DataMember]
        public bool IsPerAppAssumed { get; set; }
        [DataMember]
        public bool IsCrmLicensed { get; set; }
        [DataMember]
        public bool IsOrphaned { get; set; }
        [DataMember]
        public bool IsExternal { get; set; }
        [DataMember]
        public List<AssignedLicense> assignedLicenses { get; set; }
        public string TeamMemberReason { get; set; }

        public string PapalSummary { get; set; }

        /// <summary>
        /// Graph's accountEnabled. An account counts as enabled unless Graph says otherwise, also
        /// after deserialization, which skips the initializer (see SetDefaults).
        /// </summary>
        [DataMember(Name = "accountEnabled")]
        public bool AccountEnabled { get; set; } = true;

        public bool? IsGuestUser { get; set; }

        public DateTime? RefreshTokensValidFromDateTime { get; set; }

        public eOtherCountedAccount IsOtherCountedAccount { get; set; }

        /// <summary>
        /// The Graph id as a Guid; Guid.Empty when id is missing or no Guid.
        /// </summary>
        public Guid Id => Guid.TryParse(id, out Guid guid) ? guid : Guid.Empty;

        [OnDeserializing]
        private void SetDefaults(StreamingContext context) => AccountEnabled = true;


        /// <summary>
        /// Keys must match exactly. An unknown name yields string.Empty rather than an error.
        /// </summary>
        public static object GetCrmLikeValue(User inUser, string inName)
        {
            if (CrmMapping.ContainsKey(inName))
            {
                return CrmMapping[inName](inUser);
            }
            return string.Empty;
        }


        /// <summary>
        /// Each wrapper marks the plans it matches with its category, so the order in which the
        /// three are called decides which mark a shared plan keeps.
        /// </summary>
        public bool HasPapalServicPlan(SKULicenseModelInfo currentModel, out List<ServicePlan> matchingPlans)
        {
            matchingPlans = GetServicePlanStatus(currentModel.ServicePlansPAPAL, "PAPAL");
            return matchingPlans.Count > 0;
        }

        public bool HasTeamMemberServicPlan(SKULicenseModelInfo currentModel, out List<ServicePlan> matchingPlans)
        {
            matchingPlans = GetServicePlanStatus(currentModel.ServicePlansTM, "Team Member");
            return matchingPlans.Count > 0;
        }

        public bool HasCRMServicPlan(SKULicenseModelInfo currentModel, out List<ServicePlan> matchingPlans)
        {
            matchingPlans = GetServicePlanStatus(currentModel.ServicePlansCRM,"CRM User");
            return matchingPlans.Count > 0;
        }

        /// <summary>
        /// Matches plan names ignoring case and marks each match with the category in Reason. A
        /// plan found in several categories keeps the last mark set. assignedLicenses and their
        /// servicePlans must not be null.
        /// </summary>
        private List<ServicePlan> GetServicePlanStatus(IEnumerable<string> matchList, string markup = null)
        {
            // Both names are lowered before comparing, so "ABC" in the list matches a plan named
            // "abc". Plans from every assigned license are searched.
            var result = this.assignedLicenses.SelectMany(_ => _.servicePlans).Where(_ => matchList.Any(f => f.ToLower() == _.servicePlanName.ToLower())).ToList();
            if (!string.IsNullOrWhiteSpace(markup))
            {
                foreach (var plan in result)
                {
                    plan.Reason = $"[{markup}]:";
                }
            }
            return result;
        }

    }

    /// <summary>
    /// The kind of account a user is counted as besides the licensed ones.
    /// </summary>
    public enum eOtherCountedAccount
    {
        /// <summary>
        /// The default value, also held by deserialized users because this property is not a data
        /// member.
        /// </summary>
        None,
        Queue,
        ApplicationUser,
        TeamAppPerUser
    }

    [DataContract]
    public class UserCollection
    {

        public UserCollection() { }

        static System.Runtime.Serialization.Json.DataContractJsonSerializer roSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UserCollection));

        public static explicit operator UserCollection(string inJson)
        {
            // Reads a single page; NextLink holds the link to the next page, if any, and is not
            // followed here.
            return (UserCollection)roSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));
        }

        [DataMember(Name = "@odata.context")]
        public string odatacontext { get; set; }
        [DataMember(Name = "@odata.nextLink")]
        public string NextLink { get; set; }

        [DataMember(Name = "value")]
        public List<User> Users { get; set; }
    }
}

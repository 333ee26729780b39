/*
 * Reads Azure AD users, their license details and the tenant's subscribed SKUs from Microsoft
 * Graph for a CRM organization, then sorts users into team members, per-app users, externals,
 * orphaned users and CRM-licensed users. Every Graph call builds its HttpRequestMessage in a
 * factory delegate and sends it through SendWithRetries and SendRequest on one static HttpClient.
 * Each factory asks GetAccessToken for a bearer token, which comes either from a serialized ADAL
 * connection or from a client-credentials result cached per instance. User lookups go through
 * GetUsers, which either follows paged user lists or posts $batch requests of up to 20 names. The
 * CRM-facing methods combine those results with CRM queries for mail domains, users and roles.
 * GetTeamMemberListIsolatedViaUser classifies users from the subscribed SKUs and a
 * SKULicenseModelInfo, and it extends that model's KnownCRMSKUs list while it runs.
 */
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.ADAL;
using Storage.CrmDataProvider.ADAL.Server2Server;
using Storage.CrmDataProvider.Licensing;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Storage.MSGraphAPI
{
    /// <summary>
    /// Used combining an ADAL authentication result later on to perform MS Graph API queries
    /// </summary>
    public class MsGraphAPI : IGraphApi
    {
        /// <summary>
        /// https://graph.microsoft.com 
        /// </summary>
        public const string apiEndPoint = "https://graph.microsoft.com";
        /// <summary>
        /// uri address of the ADAL login endpoint
        /// </summary>
        public const string logonUri = "https://login.microsoftonline.com/{0}/oauth2/token";
        /// <summary>
        /// "resource={0}&client_id={1}&client_secret={2}&grant_type=client_credentials"
        /// </summary>
        public const string logonPayLoad = "resource={0}&client_id={1}&client_secret={2}&grant_type=client_credentials";
        /// <summary>
        /// Redirect address of the consent app registration
        /// </summary>
        public const string appCallBack = "https://graphapi.example";
        /// <summary>
        /// Hold the Guid that identifies the remote plugin debugger
        /// </summary>
        private Guid externalDebuggerGuid;
        /// <summary>
        /// External debugger exists
        /// </summary>
        public Guid ExternalDebuggerGuid
        {
            // Guid.Empty means there is no plugin debugger. Each method then falls back to the
            // user debugger, and only while Debugger.DebuggingIsActive is true.
            get { return this.externalDebuggerGuid; }
        }
        /// <summary>
        /// Debugger supplied by the caller. When it is set, every method uses it instead of
        /// creating a plugin or user debugger. It is also passed to SendWithRetries, so request
        /// logging goes to the same output.
        /// </summary>
        private IDebugger externalDebugger;
        /// <summary>
        /// Tenant Id to connect to the correct AAD where the licensing app registration is deployed
        /// </summary>
        private Guid tenantId;
        /// <summary>
        /// TenantId holding address of the AAD tenant containing a connection
        /// </summary>
        public Guid TenantId
        {
            // Only the tenant constructor sets this. The ADAL-connection constructor leaves it at
            // Guid.Empty, which matters only on the client-credentials path, because that path
            // formats the token address with it.
            get { return this.tenantId; }
        }
        /// <summary>
        /// Selects the version of the Graph API to be used
        /// </summary>
        private string apiVersionValue = "v1.0";
        /// <summary>
        /// Selects the version of the Graph API to be used
        /// </summary>
        public string apiVersion
        {
            // The value is read each time a request URI is built. Changing it affects requests
            // created later by this instance, not requests that already exist.
            get { return this.apiVersionValue; }
            // Any text is accepted. It is inserted between the endpoint and the path with no
            // check, so a wrong value shows up only as failing Graph requests.
            set { this.apiVersionValue = value; }
        }
        /// <summary>
        /// Selects the version of the Graph API to be used
        /// </summary>
        public string ApiVersion
        {
            // Pascal-case alias that reads the same backing value through apiVersion, so either
            // name controls the version used in URIs.
            get { return this.apiVersion; }
            // Writes through apiVersion, so both properties always agree.
            set { this.apiVersion = value; }
        }
        /// <summary>
        /// ADAL graph instance
        /// </summary>
        private AdalGraph adl;
        /// <summary>
        /// Connection string
        /// </summary>
        private string cstr;
        /// <summary>
        /// Cached authentication result of the client credential flow
        /// </summary>
        private AuthenticationResult authenticationResult;
        /// <summary>
        /// Synchronizes the retrieval of access tokens
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// App id and secret of a Printing-scope instance; null keeps the static Licensing ones
        /// </summary>
        private string scopeAppId;
        /// <summary>
        /// Holds Base64 text, like the static appSecret, because the token request decodes
        /// whichever of the two it uses.
        /// </summary>
        private string scopeAppSecret;

        /// <summary>
        /// Graph scopes an instance may be used for
        /// </summary>
        public enum Scope : int
        {
            /// <summary>
            /// The default scope. The instance keeps scopeAppId and scopeAppSecret null, so token
            /// requests use the static appId and appSecret.
            /// </summary>
            Licensing = 0,
            /// <summary>
            /// Makes the constructor load a separate app id and secret into the instance fields,
            /// which then take precedence over the static ones.
            /// </summary>
            Printing = 1,
        }

        /// <summary>
        /// Create an instance based on the client credentials of the app registration
        /// </summary>
        /// <param name="inTenantId"></param>
        /// <param name="inExternalDebuggerGuid"></param>
        /// <param name="inDebug"></param>
        /// <param name="inUseGraphBetaEndpoint"></param>
        /// <param name="graphScope"></param>
        public MsGraphAPI(Guid inTenantId, Guid? inExternalDebuggerGuid = null, IDebugger inDebug = null, bool inUseGraphBetaEndpoint = false, MsGraphAPI.Scope graphScope = MsGraphAPI.Scope.Licensing)
        {
            this.SetTenantId(inTenantId);
            // A null debugger guid becomes Guid.Empty, which the methods read as "no plugin
            // debugger".
            this.SetExternalDebuggerGuid(inExternalDebuggerGuid.GetValueOrDefault(Guid.Empty));
            this.externalDebugger = inDebug;
            // Only Printing changes the credentials. Any other Scope value, including Licensing,
            // leaves the instance fields null.
            if (graphScope == MsGraphAPI.Scope.Printing)
            {
                // A Printing-scope instance keeps its own app id and secret. The static
                // credentials stay those of the Licensing registration.
                this.scopeAppId = StringResources.GetString(-1797636975);
                this.scopeAppSecret = StringResources.GetString(-1797636740);
            }
            // The beta flag replaces the default version text with a resource value, so every
            // request URI this instance builds uses it.
            if (inUseGraphBetaEndpoint)
            {
                this.apiVersion = StringResources.GetString(-1797636809);
            }
        }

        /// <summary>
        /// Create an instance based on a serialized ADAL connection
        /// </summary>
        /// <param name="inAdalConnection"></param>
        /// <param name="inExternalDebuggerGuid"></param>
        /// <param name="inDebug"></param>
        public MsGraphAPI(string inAdalConnection, Guid? inExternalDebuggerGuid = null, IDebugger inDebug = null)
        {
            this.SetExternalDebuggerGuid(inExternalDebuggerGuid.GetValueOrDefault(Guid.Empty));
            this.externalDebugger = inDebug;
            // A connection string that is not blank makes GetAccessToken read the token from the
            // ADAL connection. The client-credential fields and the token cache are then never
            // used.
            this.cstr = inAdalConnection;
        }

        private void SetExternalDebuggerGuid(Guid value)
        {
            this.externalDebuggerGuid = value;
        }

        private void SetTenantId(Guid value)
        {
            this.tenantId = value;
        }

        /// <summary>
        /// When an ADAL graph instance is being used instead of its string representation, it can be obtained via this method
        /// </summary>
        /// <returns></returns>
        private AdalGraph GetAdlInstance()
        {
            if (this.adl == null)
            {
                // The connection is parsed on the first token request only and the AdalGraph
                // object is kept. Later token reads come from that same loaded object.
                this.adl = AdalCore.LoadConnection(this.cstr);
            }
            return this.adl;
        }
        /// <summary>
        /// The string value holding the Bearer access token is retireved using this method
        /// </summary>
        /// <returns></returns>
        internal string GetAccessToken()
        {
            // Null, empty or whitespace-only connection text selects the client-credentials flow.
            // Each request factory calls this, so a retried request reads the token again and can
            // pick up a new one.
            if (!string.IsNullOrWhiteSpace(this.cstr))
            {
                // Returns whatever token the loaded ADAL result holds. No expiry check is done on
                // this path.
                return GetAdlInstance().AuthenticationResult.AccessToken;
            }
            else
            {
                // Goes through the cached client-credentials result, which is refreshed when the
                // expiry rule in GetAuthenticationResult drops it.
                return this.GetAuthenticationResult().access_token;
            }
        }

        /// <summary>
        /// Obtain authentication result from this instance
        /// </summary>
        /// <returns></returns>
        internal AuthenticationResult GetAuthenticationResult()
        {
            // The expiry check runs before the lock. A dropped result is then fetched again under
            // the lock by whichever caller enters first.
            if (this.authenticationResult != null)
            {
                int expiresIn = 3600;
                // expires_in is text. int.TryParse writes 0 when it cannot parse, so the starting
                // 3600 is always overwritten, and an unparseable value leaves only the 120 seconds
                // added next.
                int.TryParse(this.authenticationResult.expires_in, out expiresIn);
                expiresIn += 120;
                // Example: expires_in "3599" gives 3719 seconds after CreatedOn before the cached
                // result is cleared and a new token is posted for.
                if (this.authenticationResult.CreatedOn.AddSeconds(expiresIn) < DateTime.UtcNow)
                {
                    this.authenticationResult = null;
                }
            }
            //Prevent multithreaded collision
            lock (this.syncObj)
            {
                // Checked again inside the lock. Callers that waited here then reuse the result
                // fetched by the first caller instead of posting their own token request.
                if (this.authenticationResult == null)
                {
                    IDebugger debug = null;
                    if (this.ExternalDebuggerGuid != Guid.Empty)
                    {
                        // The caller's debugger wins. Otherwise a plugin debugger is opened for
                        // the guid, and the finally block below stops member debugging on
                        // whichever one was chosen.
                        debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797605223), null);
                    }
                    else if (Debugger.DebuggingIsActive)
                    {
                        debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797605223), null);
                    }
                    try
                    {
                        //It is an application to application call
                        Func<HttpRequestMessage> requestCall = delegate ()
                        {
                            // A new message is built for each attempt, because SendWithRetries
                            // calls this factory once per try and an HttpRequestMessage can be
                            // sent only once. The tenant id format specifier comes from a
                            // resource.
                            HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Post, string.Format(MsGraphAPI.logonUri, this.TenantId.ToString(StringResources.GetString(-1797607242))));
                            if (Debugger.DebuggingIsActive && debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797637002));
                            }
                            // The stored secret is Base64 text and is decoded to ASCII before it
                            // goes into the form body, each value escaped as form data. A value
                            // that is not valid Base64 makes Convert throw on every attempt.
                            string payLoad = string.Format(StringResources.GetString(-1797637014), Uri.EscapeDataString(StringResources.GetString(-1797637093)), Uri.EscapeDataString(this.scopeAppId ?? MsGraphAPI.AppId()), Uri.EscapeDataString(Encoding.ASCII.GetString(Convert.FromBase64String(this.scopeAppSecret ?? MsGraphAPI.AppSecret()))));
                            // The form text is the body. The media type set on the next line comes
                            // from a resource, not from the StringContent default.
                            returnValue.Content = new StringContent(payLoad);
                            returnValue.Content.Headers.ContentType = new MediaTypeHeaderValue(StringResources.GetString(-1797636871));
                            return returnValue;
                        };

                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("GetAccessToken - CC_S2S");
                        }
                        // postData is null because the factory sets the body itself. A failed or
                        // throwing attempt is retried up to three times, with one-second pauses,
                        // before a false result reaches this line.
                        Tuple<bool, string> tokenResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, null, false, externalDebugger, null);
                        if (tokenResult.Item1)
                        {
                            // Item2 is the raw response text. The AuthenticationResult type's
                            // explicit conversion turns it into the cached object.
                            this.authenticationResult = (AuthenticationResult)tokenResult.Item2;
                        }
                        else
                        {
                            // The catch below catches this exception, so callers see it wrapped a
                            // second time. The final message starts with the CCS2S.Failed prefix,
                            // followed by this text and the failing token address.
                            throw new Exception("GetAccessToken - CallToGraph from plugin for tenant: " + string.Format(MsGraphAPI.logonUri, this.TenantId.ToString(StringResources.GetString(-1797607242))) + " - Failed: " + tokenResult.Item2);
                        }
                    }
                    catch (Exception er)
                    {
                        // Clearing the cache on any failure makes the next call post a new token
                        // request instead of reusing a partial result.
                        this.authenticationResult = null;
                        //Unexpected exception writing to debug output
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Error(StringResources.GetString(-1797651912), er);
                        }
                        // The original exception is kept as InnerException, so the Graph error
                        // text stays available under the added prefix.
                        throw new Exception("GetAccessToken - CCS2S.Failed: " + er.Message, er);
                    }
                    finally
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.StopMemberDebugging();
                        }
                    }
                }
            }
            // Returned outside the lock, so the caller gets the object that was cached at that
            // moment, even if another thread clears it later.
            return this.authenticationResult;
        }
        /// <summary>
        /// HttpClient for connecting to the Microsoft Graph API for retrieving Azure AD JTW Access tokens using client credentials (CC)
        /// </summary>
        internal static HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Azure application (client) id
        /// </summary>
        private static string appId = "<client-id>";
        /// <summary>
        /// Base64 encoded Azure client secret
        /// </summary>
        private static string appSecret = "<base64-encoded-client-secret>";
        /// <summary>
        /// Access the client secret
        /// </summary>
        /// <returns></returns>
        private static string AppSecret()
        {
            // Returns the Base64 text unchanged. It is decoded to ASCII only when the token
            // payload is built.
            return MsGraphAPI.appSecret;
        }
        /// <summary>
        /// Store the client secret
        /// </summary>
        /// <param name="value"></param>
        private static void AppSecret(string value)
        {
            // The field is static, so this replaces the secret for every instance that has no
            // scopeAppSecret. The value must be Base64 text, or later token requests throw during
            // decoding.
            MsGraphAPI.appSecret = value;
        }
        /// <summary>
        /// Access the AppID
        /// </summary>
        /// <returns></returns>
        private static string AppId()
        {
            // Used for token requests of Licensing-scope instances and for consent URIs.
            return MsGraphAPI.appId;
        }
        /// <summary>
        /// Store the AppID
        /// </summary>
        /// <param name="value"></param>
        private static void AppId(string value)
        {
            // Static, like the secret, so it changes the client id of every instance without a
            // scopeAppId.
            MsGraphAPI.appId = value;
        }
        /// <summary>
        /// Graph API license and capability status indicating a subscription SKU being activated and ready for use
        /// </summary>
        public static readonly string SkuCapabilityEnabled = "Enabled";
        /// <summary>
        /// Obtain an consent URL via this method
        /// </summary>
        /// <param name="inTenantId"></param>
        /// <returns></returns>
        public static string GetConsentUri(string inTenantId)
        {
            // The app id is the static one, even for Printing instances, because this method has
            // no instance. inTenantId goes into the address unescaped. The redirect value equals
            // appCallBack.
            return string.Format(@"https://login.microsoftonline.com/{0}/oauth2/authorize?response_type=code&scope=openid&response_mode=query&client_id={1}&redirect_uri={2}", inTenantId, MsGraphAPI.AppId(), "https://graphapi.example");
        }
        /// <summary>
        /// Obtain a list of all domains assigned to a tenant
        /// </summary>
        /// <param name="inTenantId"></param>
        /// <param name="inMC"></param>
        /// <param name="inPluginDebuggerGuid"></param>
        /// <param name="inDebug"></param>
        /// <returns></returns>
        public static IEnumerable<string> AADDomainPreview(Guid inTenantId, Microsoft.Xrm.Sdk.IOrganizationService inMC, Guid? inPluginDebuggerGuid = null, IDebugger inDebug = null)
        {
            // A Licensing-scope instance using the release API version is created for this one
            // call, and its token cache is discarded with it.
            MsGraphAPI graphAPI = new MsGraphAPI(inTenantId, inPluginDebuggerGuid, inDebug);
            return graphAPI.AADDomainPreview(inMC);
        }
        /// <summary>
        /// Enumerates all SMTP domains relevant for team member licensing and applicable to CRM users
        /// </summary>
        /// <param name="inMC"></param>
        /// <returns></returns>
        public IEnumerable<string> AADDomainPreview(Microsoft.Xrm.Sdk.IOrganizationService inMC)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                // Member debugging is opened under a resource-named member. The finally block
                // stops it only while DebuggingIsActive, even when a plugin guid chose the
                // debugger.
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797637590), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797637590), null);
            }
            try
            {
                // Reads the ae_name column of ae_smtp rows, which are the mail domains that
                // team-member licensing counts.
                Microsoft.Xrm.Sdk.Query.QueryExpression smtpDomainQuery = new Microsoft.Xrm.Sdk.Query.QueryExpression("ae_smtp")
                {
                    ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("ae_name")
                };
                // Two filters: a resource-named field equal to false, and statuscode 0. Only rows
                // that pass both count as relevant domains.
                smtpDomainQuery.Criteria.AddCondition(StringResources.GetString(-1797599199), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, false);
                smtpDomainQuery.Criteria.AddCondition("statuscode", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, 0);
                // Only the first page of RetrieveMultiple is read here. EnsureCrmUsersAreAAD, by
                // contrast, follows the paging cookie.
                List<string> domains = new List<string>(inMC.RetrieveMultiple(smtpDomainQuery).Entities.Select(s => s.GetAttributeValue<string>("ae_name")));
                if (debug != null)
                {
                    debug.Information("Mail domains relevant for team member licensing: " + domains.Count);
                }
                List<string> AADDomains = null;
                // Page limit 1 allows a single $batch post, so at most the first 20 domain names
                // are looked up as user names. Each name that resolves adds one user.
                UserCollection users = this.GetUsers(domains, 1);
                if (debug != null)
                {
                    debug.Information("Number of AAD users: " + users?.Users.Count);
                }
                // No domain rows give no users (null), and so an empty list.
                AADDomains = new List<string>((users?.Users ?? new List<User>()).Select(s => s.userPrincipalName.Replace(@"@", @"#EXT#")));
                if (debug != null)
                {
                    debug.Information("Number of AAD external domains: " + AADDomains?.Count);
                }
                // The domain follows the marker that replaced the '@'.
                return AADDomains.Where(w => w.Contains("#EXT#")).Select(s => s.Substring(s.LastIndexOf(@"#EXT#") + @"#EXT#".Length)).Distinct();
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive)
                {
                    if (debug != null)
                    {
                        debug.Error("GetUsers+", er);
                    }
                }
                // Rethrown unchanged, so callers receive the original exception type. The finally
                // block still ends member debugging.
                throw;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.StopMemberDebugging();
                }
            }
        }
        /// <summary>
        /// Makes sure all users in AAD that are also in CRM as systemuser and assigned to roles are external and synced or not already existing in AAD
        /// </summary>
        /// <param name="inTenantId"></param>
        /// <param name="inMC"></param>
        /// <param name="inPluginDebuggerGuid"></param>
        /// <param name="inDebug"></param>
        /// <returns></returns>
        public static bool EnsureCrmUsersAreAAD(Guid inTenantId, Microsoft.Xrm.Sdk.IOrganizationService inMC, Guid? inPluginDebuggerGuid = null, IDebugger inDebug = null)
        {
            // The explicit false keeps the release API version for this one-off instance.
            MsGraphAPI graphAPI = new MsGraphAPI(inTenantId, inPluginDebuggerGuid, inDebug, false);
            return graphAPI.EnsureCrmUsersAreAAD(inMC);
        }
        /// <summary>
        /// Verfies if all systemusers within crm that have a assigned role and are in AAD are also synced, via this method
        /// </summary>
        /// <param name="inMC"></param>
        /// <returns></returns>
        public bool EnsureCrmUsersAreAAD(Microsoft.Xrm.Sdk.IOrganizationService inMC)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797637260), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797637260), null);
            }
            try
            {
                // True when the CRM query in CountUsersCrmBased finds a row. Then only the domain
                // names are looked up; otherwise every page of tenant users is read.
                bool enumerated = this.CountUsersCrmBased(inMC);

                if (debug != null)
                {
                    debug.Information("Count users within AAD based on crm users & applicable domains: " + enumerated);
                }

                Microsoft.Xrm.Sdk.Query.QueryExpression smtpDomainQuery = new Microsoft.Xrm.Sdk.Query.QueryExpression("ae_smtp")
                {
                    ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("ae_name")
                };

                smtpDomainQuery.Criteria.AddCondition(StringResources.GetString(-1797599199), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, false);
                smtpDomainQuery.Criteria.AddCondition("statuscode", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, 0);

                // The collection is kept because its MoreRecords flag and PagingCookie drive the
                // paging loop below.
                Microsoft.Xrm.Sdk.EntityCollection exCol = inMC.RetrieveMultiple(smtpDomainQuery);
                List<string> domains = new List<string>(exCol.Entities.Select(s => s.GetAttributeValue<string>("ae_name")));
                if (debug != null)
                {
                    debug.Information("Mail domains relevant for team member licensing: " + domains.Count);
                }
                List<string> AADDomains = null;
                // With enumerated true, each domain name is sent as a user name in a $batch. With
                // null, every tenant user page is read. Only the first page of domain rows feeds
                // this lookup.
                UserCollection users = this.GetUsers(enumerated ? domains : null);
                if (debug != null)
                {
                    debug.Information("Number of AAD users: " + users?.Users.Count);
                }
                // The domain part of each UPN is compared with the domain rows. No domain rows give
                // no users (null), and so an empty list.
                AADDomains = new List<string>((users?.Users ?? new List<User>()).Select(s => s.userPrincipalName.Substring(s.userPrincipalName.IndexOf(@"@") + 1)));
                if (debug != null)
                {
                    debug.Information("Number of AAD external domains: " + AADDomains?.Count);
                }
                // Deferred query over the captured AADDomains. Contains on a string list compares
                // exactly, so the case of a domain row must match the UPN's domain.
                IEnumerable<Microsoft.Xrm.Sdk.Entity> notInAAD = exCol.Entities.Where(e => AADDomains.Contains(e.GetAttributeValue<string>("ae_name")) == false);
                if (notInAAD.Count() > 0)
                {
                    try
                    {
                        // The ArgumentException naming the domain is caught right away and
                        // replaced, so callers receive the general message. The outer catch then
                        // rethrows that one unchanged.
                        throw new ArgumentException("The email domain " + notInAAD.FirstOrDefault()?["ae_name"] + " is not within AAD");
                    }
                    catch
                    {
                        throw new ArgumentException("Please ensure all users that are crm users with a assigned role, are a valid user in AAD with a external UPN for in-house domains");
                    }
                }
                else
                {
                    // Later pages are fetched with the paging cookie and an incremented page
                    // number, and checked against the same AADDomains. The first page with an
                    // unmatched row ends the method with the same exception.
                    while (exCol.MoreRecords)
                    {
                        smtpDomainQuery.PageInfo.PagingCookie = exCol.PagingCookie;
                        smtpDomainQuery.PageInfo.PageNumber++;
                        exCol = inMC.RetrieveMultiple(smtpDomainQuery);
                        notInAAD = exCol.Entities.Where(e => AADDomains.Contains(e.GetAttributeValue<string>("ae_name")) == false);
                        if (notInAAD.Count() > 0)
                        {
                            try
                            {
                                throw new ArgumentException("The email domain " + notInAAD.FirstOrDefault()?["ae_name"] + " is not within AAD");
                            }
                            catch
                            {
                                throw new ArgumentException("Please ensure all users that are crm users with a assigned role, are a valid user in AAD with a external UPN for in-house domains");
                            }
                        }
                    }
                }
                // Reached only when every domain row on every page matched. A failed check always
                // ends in an exception, never in false.
                return true;
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive)
                {
                    if (debug != null)
                    {
                        debug.Error("GetUsers+", er);
                    }
                }
                throw;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.StopMemberDebugging();
                }
            }
        }
        /// <summary>
        /// Obtain users without paging limitation using this method
        /// </summary>
        /// <param name="inUserNames"></param>
        /// <returns></returns>
        public UserCollection GetUsers(List<string> inUserNames)
        {
            // -1 means no limit on the number of batch posts or pages.
            return this.GetUsers(inUserNames, -1);
        }
        /// <summary>
        /// Obtain users while providing a page limit for the number of response pages being processed
        /// </summary>
        /// <param name="inUserNames"></param>
        /// <param name="AADPageLimit"></param>
        /// <returns></returns>
        public UserCollection GetUsers(List<string> inUserNames, int AADPageLimit)
        {
            // null selects listing every tenant user page by page. Any list, even an empty one,
            // selects name lookup through $batch, so an empty list yields null rather than an
            // empty collection.
            if (inUserNames == null)
            {
                // Here the limit counts Graph result pages.
                return this.GetUsers(AADPageLimit);
            }
            // Here the limit counts $batch posts of 20 names each.
            return this.GetUsersByNames(inUserNames, AADPageLimit);
        }

        /// <summary>
        /// Determine the team members of the crm organization
        /// </summary>
        /// <param name="inParsedConnection"></param>
        /// <param name="inCreateUserOverview"></param>
        /// <param name="inTMCache"></param>
        /// <param name="inRelevantRoles"></param>
        /// <returns></returns>
        public List<User> GetTeamMembersInCrm(ManagedConnection inParsedConnection = null, bool inCreateUserOverview = false, IEnumerable<User> inTMCache = null, Dictionary<Guid, string> inRelevantRoles = null)
        {
            // Public entry point only. All the logic, caching and error handling are in
            // CollectTeamMembersInCrm.
            return this.CollectTeamMembersInCrm(inParsedConnection, inCreateUserOverview, inTMCache, inRelevantRoles);
        }

        /// <summary>
        /// Verifies if the crm organization holds users to be resolved within AAD
        /// </summary>
        /// <param name="inOrgServ"></param>
        /// <returns></returns>
        public bool CountUsersCrmBased(Microsoft.Xrm.Sdk.IOrganizationService inOrgServ)
        {
            // The entity, column and condition names come from resources. The result is true when
            // at least one non-null row comes back; a null service or no rows gives false. Only
            // the first result page is read.
            if (inOrgServ != null)
            {
                Microsoft.Xrm.Sdk.Query.QueryExpression query = new Microsoft.Xrm.Sdk.Query.QueryExpression(StringResources.GetString(-1797619084))
                {
                    ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(StringResources.GetString(-1797607349))
                };
                query.Criteria.AddCondition(StringResources.GetString(-1797619118), Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, StringResources.GetString(-1797619107));
                Microsoft.Xrm.Sdk.EntityCollection result = inOrgServ.RetrieveMultiple(query);
                if (result.Entities.Count > 0)
                {
                    return 0 < result.Entities.Where(e => e != null).Count();
                }
            }
            return false;
        }

        private List<User> CollectTeamMembersInCrm(ManagedConnection inParsedConnection, bool inCreateUserOverview, IEnumerable<User> inTMCache, Dictionary<Guid, string> inRelevantRoles)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797637159), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797637159), null);
            }
            try
            {
                // A non-empty cached list is returned as is, before any query. An empty cached
                // list counts as no cache and is rebuilt.
                if (inParsedConnection?.EnableUserCountCache == true && inParsedConnection._tmCountCache != null && inParsedConnection._tmCountCache.Count > 0)
                {
                    return inParsedConnection._tmCountCache;
                }
                IEnumerable<User> users;
                List<User> returnValue;
                bool crmBased = false;
                List<User> pappRoleUsers;
                if (inParsedConnection != null)
                {
                    // The base provider is cast with 'as'. If it is not an IOrganizationService,
                    // CountUsersCrmBased receives null and returns false, so all tenant users are
                    // read.
                    Microsoft.Xrm.Sdk.IOrganizationService orgService = inParsedConnection.CrmCommunicator.GetBaseProvider() as Microsoft.Xrm.Sdk.IOrganizationService;
                    crmBased = this.CountUsersCrmBased(orgService);
                }
                users = null;
                pappRoleUsers = new List<User>();
                if (inParsedConnection != null)
                {
                    // Item1 lists the CRM user names and Item2 maps each user name to its role
                    // ids. Both are compared in lower case further down.
                    Tuple<List<string>, Dictionary<string, List<string>>> crmDomainNames = inParsedConnection.GetCrmDomainNamesPAPAL(inParsedConnection);
                    List<string> crmUserNames = crmDomainNames.Item1.Select(s => s.ToLower()).ToList();
                    if (debug != null)
                    {
                        debug.Information("Number of AAD external domains: " + crmUserNames?.Count);
                    }
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information(StringResources.GetString(-1797637188) + crmUserNames?.Count + StringResources.GetString(-1797637201));
                    }
                    if (debug != null)
                    {
                        debug.Information(StringResources.GetString(-1797638048) + crmBased.ToString());
                    }
                    // A non-empty cache replaces the Graph lookup. An empty one is treated as no
                    // cache.
                    if (inTMCache != null && inTMCache.Count() > 0)
                    {
                        users = inTMCache;
                    }
                    else
                    {
                        // With crmBased false, null makes GetUsers read every tenant user page.
                        // The CRM name filter further down still narrows the result.
                        users = this.GetUsers(crmBased ? crmUserNames : null).Users;
                    }
                    // Keys are lowercased UPNs. Two users whose UPNs differ only in case make
                    // ToDictionary throw, and the outer catch turns that into a null result.
                    Dictionary<string, User> usersByName = users.ToDictionary(u => u.userPrincipalName.ToLower(), u => u);
                    if (debug != null)
                    {
                        debug.Information(StringResources.GetString(-1797638067) + users.Count());
                    }
                    try
                    {
                        foreach (KeyValuePair<string, List<string>> userRoles in crmDomainNames.Item2)
                        {
                            if (usersByName.ContainsKey(userRoles.Key.ToLower()))
                            {
                                User user = usersByName[userRoles.Key.ToLower()];
                                // Each role id becomes a UserRole. Duplicates are then dropped by
                                // RoleId, keeping the first, before the list replaces the user's
                                // UserRoles.
                                List<UserRole> roles = userRoles.Value.Select(s => new UserRole(s)).ToList();
                                roles = roles.GroupBy(r => r.RoleId.ToString()).Select(g => g.First()).ToList();
                                user.UserRoles = roles;
                                // Users with at least one PapalRelevant role form pappRoleUsers,
                                // which the per-app rules of GetTeamMemberListIsolatedViaUser use.
                                if (user.UserRoles.Where(r => r.PapalRelevant).FirstOrDefault() != null)
                                {
                                    pappRoleUsers.Add(user);
                                }
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        // A failure while attaching roles is only logged. Users handled before it
                        // keep their new roles, the rest keep their old ones, and classification
                        // goes on.
                        debug?.Information(StringResources.GetString(-1797638116) + er.Message);
                    }
                    // Deferred filter: only users whose lowercased UPN is among the CRM user names
                    // remain. It is re-evaluated by every later Count() and enumeration.
                    users = users.Where(u => crmUserNames.Contains(u.userPrincipalName.ToLower()));
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information(users?.Count() + StringResources.GetString(-1797637894));
                    }
                }
                else
                {
                    // Without a connection there is no CRM filter. The cache, or else every tenant
                    // user, is classified, and pappRoleUsers stays empty.
                    users = inTMCache ?? this.GetUsers().Users;
                }
                // The license model falls back to SKULicenseModel.DefaultModel when the connection
                // or its init parameters supply none.
                returnValue = this.GetTeamMemberListIsolatedViaUser(users, pappRoleUsers, inParsedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel, debug, false, inParsedConnection, inRelevantRoles);
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Information(string.Format(StringResources.GetString(-1797637926), users.Count(), returnValue.Where(u => u.IsTeamMember).Count(), returnValue.Where(u => !u.IsTeamMember).Count()));
                }
                // Only a successful run is cached. The early return at the top hands this list
                // back on later calls while it is not empty.
                if (inParsedConnection?.EnableUserCountCache == true)
                {
                    inParsedConnection._tmCountCache = returnValue;
                }
                return returnValue;
            }
            catch
            {
            }
            // Any exception from the Graph or CRM calls ends up here, and the method returns null,
            // so callers must handle a null list.
            return null;
        }

        private UserCollection GetUsersByNames(List<string> inUserNames)
        {
            // -1 means every chunk of names is sent.
            return this.GetUsersByNames(inUserNames, -1);
        }

        /// <summary>
        /// Resolve users by their names using batched Graph requests
        /// </summary>
        /// <param name="inUserNames"></param>
        /// <param name="AADPageLimit"></param>
        /// <returns></returns>
        private UserCollection GetUsersByNames(List<string> inUserNames, int AADPageLimit)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797637969), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797637969), null);
            }
            try
            {
                StringBuilder stb;
                UserCollection returnValue = null;
                int i = 0;
                BatchResponse<User> batch;
                // Chunks of 20 match the Microsoft Graph JSON batching limit of 20 requests per
                // $batch.
                int p = 20;
                Tuple<bool, string> requestResult;
                // Example: 45 names give chunks of 20, 20 and 5, so three batch posts. With
                // AADPageLimit 2, only the first 40 names are sent.
                IEnumerable<string> chunk = inUserNames.Skip(i * p).Take(p);
                while (chunk.Count() > 0)
                {
                    // AADPageLimit counts batch posts here, not Graph pages. With 0, the loop
                    // stops before the first post and the method returns null.
                    if (AADPageLimit > -1 && i >= AADPageLimit)
                    {
                        break;
                    }
                    stb = new StringBuilder(4096);
                    // The JSON body is built from resource fragments. Each entry uses the user
                    // name as its request id, and its path holds the escaped name after one
                    // resource-defined substring is replaced by another.
                    stb.AppendLine(StringResources.GetString(-1797637765));
                    bool appendComma = false;
                    i++;
                    foreach (string userName in chunk)
                    {
                        if (appendComma)
                        {
                            stb.AppendLine(StringResources.GetString(-1797611165));
                        }
                        appendComma = true;
                        stb.AppendLine(StringResources.GetString(-1797637779));
                        stb.AppendLine(StringResources.GetString(-1797637803) + userName + StringResources.GetString(-1797637817));
                        stb.AppendLine(StringResources.GetString(-1797637812));
                        stb.AppendLine(StringResources.GetString(-1797637849) + Uri.EscapeDataString(userName.Replace(StringResources.GetString(-1797637691), StringResources.GetString(-1797637683))) + StringResources.GetString(-1797637702));
                        stb.Append('}');
                    }
                    stb.AppendLine(StringResources.GetString(-1797637725));
                    // A factory is passed instead of a message, so each retry gets a new request
                    // carrying a current token.
                    Func<HttpRequestMessage> requestCall = this.CreateBatchRequest;
                    // SendWithRetries copies this stream for each attempt, so the buffer is never
                    // consumed.
                    MemoryStream postData = new MemoryStream(Encoding.UTF8.GetBytes(stb.ToString()));
                    requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, postData, false, this.externalDebugger, null);
                    // The collection is created after the first post. It therefore exists whenever
                    // at least one chunk was sent, even if no name resolved.
                    if (returnValue == null)
                    {
                        returnValue = new UserCollection();
                        returnValue.Users = new List<User>();
                    }
                    if (requestResult.Item1)
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("Request.Result");
                        }
                        batch = (BatchResponse<User>)requestResult.Item2;
                        // Any entry with an error body fails the whole call. The distinct errors
                        // are serialized to JSON text and thrown, and the catch below adds a
                        // resource prefix.
                        if (batch.responses.Where(r => r.body?.error != null).FirstOrDefault() != null)
                        {
                            if (Debugger.DebuggingIsActive && debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797637746) + batch.responses.Where(r => r.body?.error != null).Count());
                                debug.Information(StringResources.GetString(-1797650860) + stb.ToString());
                                debug.Information(StringResources.GetString(-1797650879) + requestResult.Item2.ToString());
                            }
                            JSONBatchError[] errors = batch.responses.Where(r => r.body?.error != null).Select(r => r.body.error).Distinct().ToArray();
                            MemoryStream errorStream = new MemoryStream();
                            new DataContractJsonSerializer(errors.GetType()).WriteObject(errorStream, errors);
                            errorStream.Seek(0L, SeekOrigin.Begin);
                            throw new Exception(new StreamReader(errorStream).ReadToEnd());
                        }
                        if (batch != null)
                        {
                            // Each successful entry contributes only the first user of its
                            // content. Names that resolve to nothing are skipped, so the result
                            // can hold fewer users than names.
                            foreach (Response<User> resp in batch.responses.Where(r => r?.body != null))
                            {
                                User found = resp.body?.ResponseContent?.FirstOrDefault();
                                if (found != null)
                                {
                                    returnValue.Users.Add(resp.body.ResponseContent.FirstOrDefault());
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information(StringResources.GetString(-1797650867));
                        }
                        throw new Exception(requestResult.Item2);
                    }
                    // i was incremented before the send, so this selects the next 20 names. An
                    // empty chunk ends the loop.
                    chunk = inUserNames.Skip(i * p).Take(p);
                }
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Information(StringResources.GetString(-1797650899));
                }
                return returnValue;
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error(StringResources.GetString(-1797650714), er);
                }
                // Every failure, including the batch error text, is rethrown with a resource
                // prefix and the original as inner exception.
                throw new Exception(StringResources.GetString(-1797650763) + er.Message, er);
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Obtain a user based on UPN information
        /// </summary>
        /// <param name="inUpn"></param>
        /// <returns></returns>
        public User GetUser(string inUpn)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797650569), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797650569), null);
            }
            try
            {
                Func<HttpRequestMessage> requestCall = delegate ()
                {
                    // The UPN is escaped as one path segment, so characters such as '#' in guest
                    // UPNs stay part of the name.
                    string uri = MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + @"/users/" + Uri.EscapeDataString(inUpn);
                    HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Get, uri);
                    returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
                    return returnValue;
                };
                try
                {
                    Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, null, false, this.externalDebugger, null);
                    if (requestResult.Item1)
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("Request.Result");
                        }
                        // Item2 is the response text. The User type's explicit conversion turns it
                        // into the returned object.
                        return (User)requestResult.Item2;
                    }
                    else
                    {
                        throw new Exception(requestResult.Item2);
                    }
                }
                catch (Exception er)
                {
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Error(StringResources.GetString(-1797650867), er);
                    }
                    // The message text is converted to JSONGenericError. When that yields an
                    // object, its error_description becomes an InvalidDataException; otherwise the
                    // message is wrapped together with the UPN.
                    JSONGenericError jsonError = (JSONGenericError)er.Message;
                    if (jsonError != null)
                    {
                        throw new InvalidDataException(jsonError.error_description);
                    }
                    throw new Exception("GetUser(" + inUpn + ").Failed: " + er.Message, er);
                }
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Use the graph v1.0 api to retrieve the license detail assigned to a user represented by the U.P.N.
        /// </summary>
        /// <param name="inUpn"></param>
        /// <param name="fireAndForget"></param>
        /// <returns></returns>
        public List<AssignedLicense> GetLicenseDetail(string inUpn, bool fireAndForget = false)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797650656), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797650656), null);
            }
            try
            {
                Func<HttpRequestMessage> requestCall = delegate ()
                {
                    // Reads the licenseDetails collection of the user given by UPN or id, under
                    // the instance's API version.
                    string uri = MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + @"/users/" + inUpn + @"/licenseDetails";
                    HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Get, uri);
                    returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
                    return returnValue;
                };

                // fireAndForget is passed through. A failing status then yields no error text, and
                // after the three attempts the method returns null instead of throwing.
                Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, null, fireAndForget, this.externalDebugger, null);
                if (requestResult.Item1)
                {
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information(StringResources.GetString(-1797650682));
                    }
                    // Item2 is converted to AssignedLicenseCollection, and only its Licenses list
                    // is returned.
                    return ((AssignedLicenseCollection)requestResult.Item2).Licenses;
                }
                else if (!fireAndForget)
                {
                    throw new Exception(requestResult.Item2);
                }
                //No exception - fire & forget to true
                return null;
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.Error(StringResources.GetString(-1797650452), er);
                }
                // Exceptions, including the one thrown just above, are wrapped with the UPN in the
                // message.
                throw new Exception("GetLicenseDetail(" + inUpn + ").Failed: " + er.Message, er);
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.StopMemberDebugging();
                }
            }
        }
        /// <summary>
        /// The crm licensing app does not manage read-only users
        /// </summary>
        /// <param name="inUpn"></param>
        /// <returns></returns>
        public bool UserIsReadOnlyUsers(string inUpn)
        {
            // Always false, whatever the UPN.
            return false;
        }

        /// <summary>
        /// Primary method involving specific business logic to validate users that are valid being assumed as team members or easily skipped
        /// </summary>
        /// <param name="inUpn"></param>
        /// <param name="ActiveLicenseModel"></param>
        /// <param name="fireAndForget"></param>
        /// <returns></returns>
        public bool UserIsTeamMemberUser(string inUpn, SKULicenseModelInfo ActiveLicenseModel, bool fireAndForget = false)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797650552), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797650552), null);
            }
            try
            {
                // UPNs that contain the external marker or have no '@' are rejected by exception,
                // not by a false result. The outer catch rethrows it unchanged.
                if (inUpn.Contains(@"#EXT#") || !inUpn.Contains(@"@"))
                {
                    throw new ArgumentException("UserIsTeamMember - inUpn is itself a team member identifier, thrown: " + inUpn + " - It is assumed this user can't be a teamplate member by func.");
                }
                else
                {
                    List<AssignedLicense> ls = this.GetLicenseDetail(inUpn, fireAndForget);
                    // null arrives only when fireAndForget was set and the request failed. It is
                    // reported as not a team member.
                    if (fireAndForget && ls == null)
                    {
                        return false;
                    }
                    // A user counts as a team member when at least one assigned skuId matches a
                    // read-only key through Like. No match, including an empty license list, gives
                    // false.
                    if (ls.Where(l => ActiveLicenseModel.ReadOnlySKULicenses.Keys.Any(a => l.skuId.Like(a))).Count() == 0)
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("UserIsTeamMember - InUpn: " + inUpn + " - is just a read-only user and no team member");
                        }
                        return false;
                    }
                    else
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("UserIsTeamMember - InUpn: " + inUpn + " - is assumed a team member");
                        }
                        return true;
                    }
                }
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error("UserIsTeamMember+", er);
                }
                throw;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Retrieve the SKUs the tenant is subscribed to
        /// </summary>
        /// <returns></returns>
        internal List<SubscribedSku> GetSubscribedSkus()
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797651288), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797651288), null);
            }
            try
            {
                try
                {
                    // The method group serves as the request factory, so each attempt rebuilds the
                    // request with a current token.
                    Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(this.CreateSubscribedSkusRequest, this.ExternalDebuggerGuid, null, false, this.externalDebugger, null);
                    if (requestResult.Item1)
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information(StringResources.GetString(-1797651087));
                        }
                        // Item2 is converted to SubscribedSkuCollection, and its Items list is
                        // returned.
                        return ((SubscribedSkuCollection)requestResult.Item2).Items;
                    }
                    throw new Exception(requestResult.Item2);
                }
                catch (Exception er)
                {
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Error(StringResources.GetString(-1797651100), er);
                    }
                    // Same error handling as GetUser. A message that converts to a JSON error
                    // becomes an InvalidDataException with its description; otherwise it is
                    // wrapped with a resource prefix.
                    JSONGenericError jsonError = (JSONGenericError)er.Message;
                    if (jsonError != null)
                    {
                        throw new InvalidDataException(jsonError.error_description);
                    }
                    throw new Exception(StringResources.GetString(-1797651148) + er.Message, er);
                }
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Obtain all users of the tenant
        /// </summary>
        /// <returns></returns>
        public UserCollection GetUsers()
        {
            // -1 means every next link is followed.
            return this.GetUsers(-1);
        }

        /// <summary>
        /// Obtain all users of the tenant while limiting the number of response pages
        /// </summary>
        /// <param name="AADPageLimit"></param>
        /// <returns></returns>
        public UserCollection GetUsers(int AADPageLimit)
        {
            // The starting relative path comes from a resource.
            return this.GetUsers(StringResources.GetString(-1797651194), AADPageLimit);
        }

        /// <summary>
        /// Obtain users starting with the given page information
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public UserCollection GetUsers(string pageInfo)
        {
            return this.GetUsers(pageInfo, -1);
        }

        /// <summary>
        /// Obtain users starting with the given page information while following the next links up to the page limit
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="AADPageLimit"></param>
        /// <returns></returns>
        public UserCollection GetUsers(string pageInfo, int AADPageLimit)
        {
            // The first page always comes from the relative path. Only later pages use the full
            // next links returned by Graph.
            AADUserCollection collection = this.GetAADUserPage(null, pageInfo);
            UserCollection returnValue;
            string nextLink = collection.NextLink;
            int page = 1;
            while (!string.IsNullOrEmpty(nextLink))
            {
                // page is 1 after the first request. AADPageLimit 1 therefore reads one page, 3
                // reads up to three, 0 behaves like 1, and -1 follows every next link.
                if (AADPageLimit > -1 && page >= AADPageLimit)
                {
                    break;
                }
                // A full URL is given here, so GetAADUserPage ignores the relative path argument.
                AADUserCollection nextPage = this.GetAADUserPage(nextLink, StringResources.GetString(-1797651008));
                // Union keeps users already collected first and drops those equal under AADUser's
                // equality.
                collection.AADUsers = new List<AADUser>(collection.AADUsers.Union(nextPage.AADUsers));
                nextLink = nextPage.NextLink;
                page++;
            }
            returnValue = new UserCollection();
            returnValue.Users = new List<User>();
            // odatacontext and NextLink come from the first page, not the last one read. NextLink
            // stays non-empty whenever the first page had one, even after all pages were merged.
            returnValue.odatacontext = collection.odatacontext;
            returnValue.NextLink = collection.NextLink;
            foreach (AADUser aadUser in collection.AADUsers)
            {
                // Only four fields are copied from each AADUser into a new User. Other AADUser
                // data is not carried over.
                returnValue.Users.Add(new User() { userPrincipalName = aadUser.userPrincipalName, IsTeamMember = aadUser.IsTeamMember, id = aadUser.id, assignedLicenses = aadUser.assignedLicenses });
            }
            return returnValue;
        }

        private AADUserCollection GetAADUserPage(string inFullUrl, string inRelativePath)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797651024), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797651024), null);
            }
            try
            {
                Func<HttpRequestMessage> requestCall = delegate ()
                {
                    string uri = string.Empty;
                    // A full URL, such as a next link, is used as is. Otherwise the address is
                    // built from the endpoint, the version, a resource segment and the relative
                    // path.
                    if (string.IsNullOrEmpty(inFullUrl))
                    {
                        uri = MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + StringResources.GetString(-1797636148) + inRelativePath;
                    }
                    else
                    {
                        uri = inFullUrl;
                    }
                    HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Get, uri);
                    returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
                    return returnValue;
                };
                Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, null, false, this.externalDebugger, null);
                if (requestResult.Item1)
                {
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("Request.Result");
                    }
                    return (AADUserCollection)requestResult.Item2;
                }
                // A failed request is thrown here and then wrapped again by the catch below with a
                // resource prefix.
                throw new Exception(requestResult.Item2);
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error(StringResources.GetString(-1797650867), er);
                }
                throw new Exception(StringResources.GetString(-1797651026) + er.Message, er);
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Marks users holding a read-only (team member) license via batched license detail requests
        /// </summary>
        /// <param name="src"></param>
        /// <param name="ActiveLicenseModel"></param>
        /// <param name="debug"></param>
        /// <param name="inCreateUserOverview"></param>
        /// <returns></returns>
        internal List<User> MarkTeamMembersByLicense(IEnumerable<User> src, SKULicenseModelInfo ActiveLicenseModel, IDebugger debug, bool inCreateUserOverview)
        {
            try
            {
                // A null source makes the method read every tenant user first, with no page limit.
                if (src == null)
                {
                    src = this.GetUsers().Users;
                }
                Dictionary<string, User> src1Dict = new Dictionary<string, User>();
                foreach (User user in src)
                {
                    // Keyed by user id. Duplicate ids make Add throw, which the catch wraps with
                    // the GetTeamMemberList prefix.
                    src1Dict.Add(user.id, user);
                }
                List<User> returnValue = new List<User>();
                int i = 0;
                int p = 20;
                // Users are processed 20 per $batch post, the same batching limit used by
                // GetUsersByNames.
                IEnumerable<User> chunk = src.Skip(i * p).Take(p);
                while (chunk.Count() > 0)
                {
                    //Reset string builder
                    StringBuilder stb = new StringBuilder(4096);
                    stb.AppendLine(StringResources.GetString(-1797637765));
                    bool appendComma = false;
                    i++;
                    foreach (User usr in chunk)
                    {
                        if (appendComma)
                        {
                            stb.AppendLine(StringResources.GetString(-1797611165));
                        }
                        appendComma = true;
                        stb.AppendLine(StringResources.GetString(-1797637779));
                        // The request id is the user id, so resp.id below maps each response back
                        // to its user through src1Dict. The request path holds the UPN unescaped.
                        stb.AppendLine(StringResources.GetString(-1797637803) + usr.id + StringResources.GetString(-1797637817));
                        stb.AppendLine(StringResources.GetString(-1797637812));
                        stb.AppendLine(StringResources.GetString(-1797651737) + usr.userPrincipalName + StringResources.GetString(-1797651751));
                        stb.Append('}');
                    }
                    stb.AppendLine(StringResources.GetString(-1797637725));

                    // Built inline, with the same method, address and headers as
                    // CreateBatchRequest.
                    Func<HttpRequestMessage> requestCall = delegate ()
                    {
                        string uri = MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + @"/$batch";

                        HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Post, uri);
                        returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
                        returnValue.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        return returnValue;
                    };
                    MemoryStream postData = new MemoryStream(Encoding.UTF8.GetBytes(stb.ToString()));
                    Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, postData, false, this.externalDebugger, null);
                    if (requestResult.Item1)
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information("Request.Result");
                        }
                        // Each batch entry's body is read as a list of assigned licenses. Entries
                        // without a body are skipped and leave their user out of the result.
                        foreach (Response<AssignedLicense> resp in ((BatchResponse<AssignedLicense>)requestResult.Item2).responses)
                        {
                            List<AssignedLicense> jsonResult = resp?.body?.ResponseContent;
                            if (jsonResult != null)
                            {
                                //Limitation: yield the first matching row only
                                AssignedLicense licRow = jsonResult.Where(r => ActiveLicenseModel.ReadOnlySKULicenses.Keys.Where(k => r.skuId.Like(k)).FirstOrDefault() != null).FirstOrDefault();
                                if (licRow != null)
                                {
                                    returnValue.Add(src1Dict[resp.id]);
                                    src1Dict[resp.id].IsTeamMember = true;
                                    if (debug != null)
                                    {
                                        debug.Information("InUpn: " + resp?.body.odatacontext + " - !askuId.skuId!: " + licRow.skuId);
                                    }
                                    continue;
                                }
                                else
                                {
                                    // Check if the received license list does not consist of any license but ignored licenses.
                                    if (ActiveLicenseModel.SingleAssignmentIgnoreSKULicenses.Keys.Count > 0)
                                    {
                                        // Users whose licenses are all on the ignore list are
                                        // returned without changing IsTeamMember. An empty license
                                        // list also passes, because Except of nothing is empty.
                                        if (jsonResult.Select(s => s.skuId).Except(ActiveLicenseModel.SingleAssignmentIgnoreSKULicenses.Keys).Count() == 0)
                                        {
                                            returnValue.Add(src1Dict[resp.id]);
                                            if (debug != null)
                                            {
                                                debug.Information(StringResources.GetString(-1797651821) + resp?.body.odatacontext + " - !askuId.skuId!: " + string.Join(", ", jsonResult.Select(a => a.skuId).ToList()) + StringResources.GetString(-1797611178));
                                            }
                                            continue;
                                        }
                                    }

                                    // Other users are returned only when an overview is being
                                    // built, and are then explicitly marked as not team members.
                                    // Otherwise they are left out.
                                    if (inCreateUserOverview)
                                    {
                                        returnValue.Add(src1Dict[resp.id]);
                                        src1Dict[resp.id].IsTeamMember = false;
                                    }

                                    if (debug != null)
                                    {
                                        debug.Information(StringResources.GetString(-1797651832) + resp?.body.odatacontext + " - !askuId.skuId!: " + string.Join(", ", jsonResult.Select(a => a.skuId).ToList()) + StringResources.GetString(-1797611178));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Debugger.DebuggingIsActive && debug != null)
                        {
                            debug.Information(StringResources.GetString(-1797650867));
                        }
                        throw new Exception(requestResult.Item2);
                    }
                    // Advances to the next 20 users. An empty chunk ends the loop.
                    chunk = src.Skip(i * p).Take(p);
                }
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Information(returnValue?.Count + " Teammembers");
                }
                return returnValue;
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error(StringResources.GetString(-1797650867), er);
                }
                // Any failure, including a missing resp.id in src1Dict, is rethrown with the
                // GetTeamMemberList prefix.
                throw new Exception("GetTeamMemberList-: " + er.Message, er);
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Method calculating a merged, advanced list of team member licenses, not more than the papal limit and 
        /// merged by inserting order of appearance from src user collection and license merger as a predecessor overall
        /// </summary>
        /// <param name="src">AAD Users to be processed for team member validation</param>
        /// <param name="pappRoleUser"></param>
        /// <param name="ActiveLicenseModel"></param>
        /// <param name="debug"></param>
        /// <param name="inCreateUserOverview"></param>
        /// <param name="inParsedConnection">in context parsed</param>
        /// <param name="inRelevantRoles">in context relevant papal roles</param>
        /// <returns></returns>
        public List<User> GetTeamMemberListIsolatedViaUser(IEnumerable<User> src, IEnumerable<User> pappRoleUser, SKULicenseModelInfo ActiveLicenseModel, IDebugger debug, bool inCreateUserOverview = false, ManagedConnection inParsedConnection = null, Dictionary<Guid, string> inRelevantRoles = null)
        {
            try
            {
                JSONLicensingRules.eSource dynamicConfigurationSource;
                Dictionary<Guid, string> appendAppModuleRoles;
                Dictionary<Guid, string> appendAppModuleRolesNameCopy;
                if (src == null)
                {
                    // A null source makes the method classify every tenant user.
                    src = this.GetUsers().Users;
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797651690) + (src != null ? src.Count() : 0) + StringResources.GetString(-1797651484));
                }
                Dictionary<string, User> src1Dict = new Dictionary<string, User>();
                foreach (User user in src)
                {
                    // The key is the id or, when the id is null, the UPN. Duplicate keys make Add
                    // throw, and the outer catch wraps the error.
                    src1Dict.Add(user.id ?? user.userPrincipalName, user);
                }
                // Only role users not yet flagged IsTeamMember take part in the per-app rules.
                // Matching later is by exact UPN.
                HashSet<string> pappRoleUpns = new HashSet<string>(pappRoleUser.Where(u => !u.IsTeamMember).Select(u => u.userPrincipalName));
                // SKU ids are lowercased to form the keys. Two subscribed SKUs differing only in
                // case would make ToDictionary throw.
                Dictionary<string, SubscribedSku> skuDict = this.GetSubscribedSkus().ToDictionary(s => s.skuId.ToLower());
                int addedSkus = 0;
                foreach (KeyValuePair<string, string> knownSku in ActiveLicenseModel.KnownCommonSKULicenses)
                {
                    string skuKey = knownSku.Key.ToLower();
                    if (!skuDict.ContainsKey(skuKey))
                    {
                        // Known SKUs that the tenant does not subscribe to are added with empty
                        // prepaid units and no service plans, so their part names still resolve
                        // for assigned licenses.
                        skuDict.Add(skuKey, new SubscribedSku() { skuId = skuKey, skuPartNumber = knownSku.Value, prepaidUnits = new PrepaidUnits(), servicePlans = new List<ServicePlan>() });
                        addedSkus++;
                    }
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797651504) + addedSkus);
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797651547) + string.Join(",", skuDict.Select(s => s.Value.skuPartNumber)));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652360) + string.Join(",", ActiveLicenseModel.ReadOnlySKULicenses.Select(s => s.Value)));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652405) + string.Join(",", ActiveLicenseModel.SingleAssignmentIgnoreSKULicenses.Select(s => s.Value)));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652476) + string.Join(",", ActiveLicenseModel.KnownCRMSKUs));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652244) + string.Join(",", ActiveLicenseModel.CRMSkuNameFilter));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652296) + string.Join(",", ActiveLicenseModel.AccumulativePowAppPerAppSKUs));
                }
                if (debug != null)
                {
                    debug.Information(StringResources.GetString(-1797652112) + pappRoleUser?.Count() + StringResources.GetString(-1797652131) + src.Count() + StringResources.GetString(-1797652152));
                }
                List<User> returnValue = new List<User>();

                // Relevant roles are loaded from the connection only when the caller passed none.
                // The name-copy dictionary is filled by the same call.
                if (inRelevantRoles == null)
                {
                    appendAppModuleRoles = new Dictionary<Guid, string>();
                    appendAppModuleRolesNameCopy = new Dictionary<Guid, string>();
                    LicenseHelperDotNet.GetAppendAppModuleRoles(inParsedConnection, out dynamicConfigurationSource, appendAppModuleRoles, appendAppModuleRolesNameCopy);
                    inRelevantRoles = appendAppModuleRoles;
                }

                int papalCountDown = 0;
                // Lazy sequence of subscribed SKUs whose lowercased key appears in
                // AccumulativePowAppPerAppSKUs. It is re-evaluated each time it is enumerated.
                IEnumerable<SubscribedSku> skus = skuDict.Where(w => ActiveLicenseModel.AccumulativePowAppPerAppSKUs.Contains(w.Key)).Select(s => s.Value);
                if (debug != null)
                {
                    debug.Information("Skus: " + string.Join(",", skus.Select(s => s.skuId)));
                }
                // ToArray forces the Select, so each matching SKU's enabled prepaid units are
                // added to papalCountDown. Example: two matching SKUs with 5 and 10 enabled units
                // give 15.
                _ = skus.Select(s => s.prepaidUnits.enabled).Select(s => papalCountDown += s).ToArray();
                if (debug != null)
                {
                    debug.Information("PaPaLi (case DSC: lessLic & AAD: licenseAssignmentStates) determined as: " + papalCountDown + StringResources.GetString(-1797651970));
                }
                // Summary text: the part numbers of matching SKUs that contain "papal", joined by
                // a resource separator, then '#', the unit total and a period. Example: one such
                // SKU and 15 units give its part number followed by #15.
                string papAddOn = "" + string.Join(StringResources.GetString(-1797611165), skus.Where(w => w.skuPartNumber.ToLower().Contains("papal")).Select(s => s.skuPartNumber)) + "#" + papalCountDown + ".";
                if (papalCountDown == 0)
                {
                    papAddOn = @"No team member license assigned.";
                }
                // Justifies paPaLi by using a really big number
                papalCountDown = int.MaxValue;

                // By now papalCountDown holds int.MaxValue, so the computed unit total survives
                // only in papAddOn. This query lists the role ids of one fixed app module.
                Microsoft.Xrm.Sdk.Query.QueryExpression exAppModuleRoles = new Microsoft.Xrm.Sdk.Query.QueryExpression("appmoduleroles");
                exAppModuleRoles.Criteria.AddCondition("appmoduleid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, new Guid("931096c6-74f5-e811-a835-000d3a33d469"));
                // Without a connection, validRoles is null.
                List<Guid> validRoles = inParsedConnection != null ? inParsedConnection.CrmCommunicator.RetrieveMultiple(exAppModuleRoles).Entities.Select(s => s.GetAttributeValue<Guid>("roleid")).ToList() : null;

                int countRoleAssignments = 0;

                foreach (User srcUsr in src)
                {
                    string userKey = srcUsr.id ?? srcUsr.userPrincipalName;
                    // required is the object stored under the same key, so it is the same user
                    // object as srcUsr, and flags set through either name are shared.
                    User required = src1Dict[userKey];
                    // A null license list is treated as empty for the local checks.
                    // required.assignedLicenses is read as is further down.
                    List<AssignedLicense> assignedLicenses = srcUsr.assignedLicenses ?? new List<AssignedLicense>();

                    int countCRMLicenses = ActiveLicenseModel.KnownCRMSKUs.Intersect(assignedLicenses.Select(s => s.skuId)).Count();
                    int countPowerAppsPerAppLics = ActiveLicenseModel.AccumulativePowAppPerAppSKUs.Intersect(assignedLicenses.Select(s => s.skuId)).Count();
                    if (debug != null)
                    {
                        debug.Information(StringResources.GetString(-1797648829) + srcUsr.id + @"/" + srcUsr.userPrincipalName);
                    }

                    foreach (AssignedLicense aL in assignedLicenses)
                    {
                        // Looks up skuId as given against the lowercased keys, unlike the loop
                        // further down, which lowercases the id before the lookup.
                        if (skuDict.ContainsKey(aL.skuId))
                        {
                            SubscribedSku subscribedSku = skuDict[aL.skuId];
                            aL.skuPartNumber = subscribedSku.skuPartNumber;
                            if (aL.servicePlans == null)
                            {
                                // Service plans come from the subscribed SKU minus those whose id
                                // is in disabledPlans, compared ignoring case. Plans already on
                                // the license are left alone.
                                aL.servicePlans = subscribedSku.servicePlans.Where(a => !aL.disabledPlans.Contains(a.servicePlanId, StringComparer.OrdinalIgnoreCase)).ToList();
                            }
                        }
                        // The CRM reason is set, or the reason is reset to empty, on every run, so
                        // text appended below always starts fresh.
                        aL.Reason = ActiveLicenseModel.KnownCRMSKUs.Where(w => aL.skuId.Like(w)).FirstOrDefault() != null ? "CRM license Assignment incl. disabled plans" : string.Empty;
                        if (ActiveLicenseModel.KnownCRMSKUs.Where(w => aL.skuId.Like(w)).FirstOrDefault() != null)
                        {
                            aL.SetType(AssignedLicense.eLicTypes.ALCrmLicense, AssignedLicense.eLicTypes.ALUndefined);
                        }
                    }

                    StringBuilder currentMemberHandledAs = new StringBuilder();
                    try
                    {
                        try
                        {
                            currentMemberHandledAs.Append(StringResources.GetString(-1797598133) + srcUsr.userPrincipalName + StringResources.GetString(-1797605895));
                            // Pairs of part number and lowercased SKU id for the subscribed or
                            // known SKUs that this user holds.
                            IEnumerable<Tuple<string, string>> licenseNames = skuDict.Where(w => assignedLicenses.Select(s => s.skuId).Contains(w.Key)).Select(s => new Tuple<string, string>(s.Value.skuPartNumber, s.Key));
                            IEnumerable<Tuple<string, string>> filteredNames = licenseNames.Where(t => ActiveLicenseModel.CRMSkuNameFilter.Where(f => t.Item1.Like(f)).FirstOrDefault() != null);
                            int countFilteredNames = filteredNames.Count();
                            // Whitelisted names are removed after the filtered count is taken, so
                            // the log shows the count before and after.
                            filteredNames = filteredNames.ToList().Where(t => ActiveLicenseModel.CRMSkuNameWhiteList.Where(f => t.Item1.Like(f)).FirstOrDefault() == null);
                            if (debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797648859) + countFilteredNames + StringResources.GetString(-1797648886) + filteredNames.Count());
                            }
                            // Maps each license name to whether it passed the filter and is not
                            // whitelisted. Duplicate part names make ToDictionary throw, which
                            // lands in the catch below.
                            srcUsr.LicenseNamesCrmRelevant = licenseNames.ToDictionary(t => t.Item1, t => filteredNames.Select(f => f.Item1).ToList().Contains(t.Item1));
                            int knownCrmSkuCount = ActiveLicenseModel.KnownCRMSKUs.Count;
                            // The shared model's KnownCRMSKUs grows by the filtered SKU ids,
                            // deduplicated ignoring case. Users processed later, and later calls
                            // with the same model, see the longer list.
                            ActiveLicenseModel.KnownCRMSKUs = ActiveLicenseModel.KnownCRMSKUs.Union(filteredNames.Select(t => t.Item2), StringComparer.OrdinalIgnoreCase).ToList();
                            if (debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797648653) + knownCrmSkuCount + StringResources.GetString(-1797648886) + ActiveLicenseModel.KnownCRMSKUs.Count());
                            }

                            foreach (AssignedLicense aL in assignedLicenses)
                            {
                                try
                                {
                                    // Order of checks: whitelisted name, then a filtered CRM name,
                                    // then a per-app SKU, otherwise ignored. An exception for one
                                    // license is logged and the remaining licenses continue.
                                    if (ActiveLicenseModel.CRMSkuNameWhiteList.Where(w => aL.skuPartNumber.Like(w)).FirstOrDefault() != null)
                                    {
                                        aL.Reason += StringResources.GetString(-1797648679);
                                        aL.SetType(AssignedLicense.eLicTypes.ALNameWhiteListed, AssignedLicense.eLicTypes.ALUndefined);
                                    }
                                    else
                                    {
                                        KeyValuePair<string, bool> nameFilterMatch = srcUsr.LicenseNamesCrmRelevant.Where(k => aL.skuPartNumber.Like(k.Key) && k.Value).FirstOrDefault();
                                        if (nameFilterMatch.Key != null)
                                        {
                                            aL.Reason += StringResources.GetString(-1797648689);
                                            aL.SetType(AssignedLicense.eLicTypes.ALNameFilterMatch, AssignedLicense.eLicTypes.ALUndefined);
                                        }
                                        else if (ActiveLicenseModel.AccumulativePowAppPerAppSKUs.Where(w => aL.skuId.Like(w)).FirstOrDefault() != null)
                                        {
                                            aL.Reason += StringResources.GetString(-1797648726);
                                            aL.SetType(AssignedLicense.eLicTypes.ALPowerAppLic, AssignedLicense.eLicTypes.ALUndefined);
                                        }
                                        else
                                        {
                                            aL.Reason += StringResources.GetString(-1797648744);
                                            aL.SetType(AssignedLicense.eLicTypes.ALIgnored, AssignedLicense.eLicTypes.ALUndefined);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    if (debug != null)
                                    {
                                        debug.Error(StringResources.GetString(-1797648759) + aL.skuPartNumber);
                                    }
                                }
                            }

                            bool nonDisabledLicensePlansNotFoundNOLOG = false;
                            // Reads the user's own assignedLicenses rather than the null-safe
                            // local list; a null list throws here and the catch classifies the
                            // user as CRM-licensed. Lowercased ids resolve the SKU id and part
                            // name, and an unknown id gets the IGNORED suffix and raises the flag
                            // used near the end.
                            foreach (AssignedLicense aL in required.assignedLicenses)
                            {
                                if (skuDict.ContainsKey(aL.skuId.ToLower()))
                                {
                                    SubscribedSku subscribedSku = skuDict[aL.skuId.ToLower()];
                                    aL.id = subscribedSku.id;
                                    aL.skuPartNumber = subscribedSku.skuPartNumber;
                                }
                                else
                                {
                                    aL.skuPartNumber = aL.skuId + " IGNORED";
                                    nonDisabledLicensePlansNotFoundNOLOG = true;
                                }
                            }
                            if (nonDisabledLicensePlansNotFoundNOLOG && debug != null)
                            {
                                debug.Information("Caution: Skipping resolution because NO applicable nondisabled serviceplan was found.");
                            }

                            //Determine licensing situation from overall license assignments
                            List<ServicePlan> cPapLics = null;
                            List<ServicePlan> cCrmApplicableServicpPlans = null;
                            List<ServicePlan> assignedPapLics = null;

                            // HasTeamMemberServicPlan fills cCrmApplicableServicpPlans, and
                            // HasCRMServicPlan fills cPapLics. The later branches read them in
                            // exactly these pairings.
                            bool hasCPapLics = srcUsr.HasTeamMemberServicPlan(ActiveLicenseModel, out cCrmApplicableServicpPlans);
                            bool hasCrmSkus = srcUsr.HasCRMServicPlan(ActiveLicenseModel, out cPapLics);
                            bool hasAssignedPapSkus = srcUsr.HasPapalServicPlan(ActiveLicenseModel, out assignedPapLics);

                            if (debug != null)
                            {
                                debug.Information("Debug - hasAssignedPapSkus - " + (hasAssignedPapSkus ? string.Join(StringResources.GetString(-1797611165), assignedPapLics != null ? assignedPapLics.Select(s => s.ParentSKU.skuPartNumber) : null) : "just IGNORED SKUs"));
                            }
                            if (debug != null)
                            {
                                debug.Information("Debug - hasCrmSkus - " + (hasCrmSkus ? string.Join(StringResources.GetString(-1797611165), cPapLics != null ? cPapLics.Select(s => s.ParentSKU.skuPartNumber) : null) : "just IGNORED SKUs"));
                            }
                            if (debug != null)
                            {
                                debug.Information("Debug - hasCPapLics - " + (hasCPapLics ? string.Join(StringResources.GetString(-1797611165), cCrmApplicableServicpPlans != null ? cCrmApplicableServicpPlans.Select(s => s.ParentSKU.skuPartNumber) : null) : "just IGNORED SKUs"));
                            }

                            //No machine accounts for TM
                            if (srcUsr.userPrincipalName.Contains(@"#EXT#"))
                            {
                                // External UPNs stop here, before any license rule, with every
                                // other classification flag cleared.
                                currentMemberHandledAs.Append("External.");
                                required.IsExternal = true;
                                required.IsOrphaned = false;
                                required.IsCrmLicensed = false;
                                required.IsPerAppAssumed = false;
                                required.IsTeamMember = false;
                                returnValue.Add(required);
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797648495));
                                }
                                continue;
                            }

                            // Tags the first read-only license for reporting only. It does not
                            // decide the outcome.
                            AssignedLicense crmLic = assignedLicenses.Where(w => ActiveLicenseModel.ReadOnlySKULicenses.Keys.Where(k => w.skuId.Like(k)).FirstOrDefault() != null).FirstOrDefault();
                            if (crmLic != null)
                            {
                                crmLic.Reason = "CRM Lic.";
                                crmLic.SetType(AssignedLicense.eLicTypes.ALTeamMember, AssignedLicense.eLicTypes.ALCrmLicense);
                            }

                            // Team member by service plan: the licenses whose parent SKU supplied
                            // a matching plan are marked, and the user returns as a team member.
                            if (hasCPapLics)
                            {
                                List<string> papSkuIds = cCrmApplicableServicpPlans.Select(s => s.ParentSKU).Distinct().Select(s => s.skuId).ToList();
                                foreach (AssignedLicense al in srcUsr.assignedLicenses.Where(w => papSkuIds.Contains(w.skuId, StringComparer.OrdinalIgnoreCase)))
                                {
                                    al.ExtReason = "- plan #1 -";
                                }
                                if (debug != null)
                                {
                                    debug.Information("Passed tm opt.2 - cPapLID");
                                }

                                returnValue.Add(required);
                                required.IsTeamMember = true;
                                required.TeamMemberReason = StringResources.GetString(-1797649317);
                                currentMemberHandledAs.Append(StringResources.GetString(-1797649331) + srcUsr?.id + " - !askuId.skuId!: " + crmLic?.skuId);
                                continue;
                            }
                            if (debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797649396));
                            }

                            // Role users without CRM SKUs follow the per-app rules. Role users
                            // with CRM SKUs fall through to the checks after this block.
                            if (pappRoleUpns.Contains(srcUsr.userPrincipalName))
                            {
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797648962));
                                }
                                if (!hasCrmSkus)
                                {
                                    if (debug != null)
                                    {
                                        debug.Information(StringResources.GetString(-1797649004));
                                    }
                                    // With papalCountDown at int.MaxValue, the limit branch after
                                    // this block is reached only if countRoleAssignments ever
                                    // equals that value.
                                    if (countRoleAssignments < papalCountDown)
                                    {
                                        if (debug != null)
                                        {
                                            debug.Information(StringResources.GetString(-1797649798) + (hasAssignedPapSkus ? string.Join(StringResources.GetString(-1797611165), assignedPapLics != null ? assignedPapLics.Select(s => s.ParentSKU.skuPartNumber) : null) : "just IGNORED SKUs"));
                                        }
                                        if (hasAssignedPapSkus)
                                        {
                                            // Roles are stripped only when the user has a role of
                                            // the fixed app module and no PapalRelevant role
                                            // outside it. Such a user is returned orphaned and is
                                            // not counted.
                                            if (srcUsr.UserRoles.Where(a => validRoles.Contains(a.RoleId)).FirstOrDefault() != null)
                                            {
                                                if (srcUsr.UserRoles.Where(a => !validRoles.Contains(a.RoleId) && a.PapalRelevant).Count() == 0)
                                                {
                                                    if (debug != null)
                                                    {
                                                        debug.Information("DROP ROLES");
                                                    }
                                                    foreach (UserRole usrRoles in srcUsr.UserRoles.Where(a => validRoles.Contains(a.RoleId) && a.PapalRelevant))
                                                    {
                                                        usrRoles.RoleSource = usrRoles.RoleSource + "#stripped";
                                                        usrRoles.SetType(UserRole.eRoleTypes.PapalModuleFlag);
                                                    }
                                                    required.IsExternal = false;
                                                    required.IsOrphaned = true;
                                                    required.IsCrmLicensed = false;
                                                    required.IsPerAppAssumed = false;
                                                    required.IsTeamMember = false;
                                                    returnValue.Add(required);
                                                    continue;
                                                }
                                            }
                                        }
                                        if (hasAssignedPapSkus)
                                        {
                                            List<string> papSkuIds = assignedPapLics.Select(s => s.ParentSKU).Distinct().Select(s => s.skuId).ToList();
                                            foreach (AssignedLicense al in srcUsr.assignedLicenses.Where(w => papSkuIds.Contains(w.skuId, StringComparer.OrdinalIgnoreCase)))
                                            {
                                                al.ExtReason = StringResources.GetString(-1797648726);
                                            }
                                            // CountPapalUserAsTeamMember decides whether a per-app
                                            // user counts as a team member or as CRM-licensed.
                                            // Exactly one of the two flags ends up true.
                                            required.IsTeamMember = ActiveLicenseModel.CountPapalUserAsTeamMember;
                                            required.IsCrmLicensed = !ActiveLicenseModel.CountPapalUserAsTeamMember;
                                            required.IsPerAppAssumed = true;
                                            required.TeamMemberReason = "Unassigned team member verified by role assignment";
                                            required.PapalSummary = papAddOn;
                                            if (debug != null)
                                            {
                                                debug.Information("CountPapalUserAsTeamMember configured as: " + ActiveLicenseModel.CountPapalUserAsTeamMember.ToString());
                                            }
                                            currentMemberHandledAs.Append("usr =" + srcUsr?.id + " is PaP user");
                                            // Counts each per-app assignment against
                                            // papalCountDown. The non-role branch below also
                                            // increments it.
                                            countRoleAssignments++;
                                            returnValue.Add(required);
                                            continue;
                                        }
                                        if (debug != null)
                                        {
                                            debug.Information(StringResources.GetString(-1797649748));
                                        }
                                        // Role users with neither CRM SKUs nor per-app SKUs end as
                                        // orphaned, with the limit reason text.
                                        required.IsTeamMember = false;
                                        required.IsPerAppAssumed = false;
                                        required.IsOrphaned = true;
                                        required.TeamMemberReason = "Unassigned team member caused by paPaLIL";
                                        currentMemberHandledAs.Append(StringResources.GetString(-1797649541));
                                        if (debug != null)
                                        {
                                            debug.Information("PapaliLimit reached for User: " + srcUsr.id);
                                        }
                                        returnValue.Add(required);
                                        continue;
                                    }
                                    if (debug != null)
                                    {
                                        debug.Information(StringResources.GetString(-1797649594));
                                    }
                                    // Limit-reached case: the user is orphaned in the same way as
                                    // the case above, but gets a different handling note.
                                    required.IsTeamMember = false;
                                    required.IsPerAppAssumed = false;
                                    required.IsOrphaned = true;
                                    required.TeamMemberReason = "Unassigned team member caused by paPaLIL";
                                    currentMemberHandledAs.Append("papaliLimitUsr");
                                    if (debug != null)
                                    {
                                        debug.Information("PapaliLimit reached for User: " + srcUsr.id);
                                    }
                                    returnValue.Add(required);
                                    continue;
                                }
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797649619));
                                }
                            }
                            else
                            {
                                // relevantRoleAssigned is fixed to true, so the condition below
                                // reduces to having per-app SKUs and no CRM SKUs. '&' evaluates
                                // both operands.
                                bool relevantRoleAssigned = true;
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797649412) + relevantRoleAssigned.ToString());
                                }
                                if (hasAssignedPapSkus & relevantRoleAssigned && !hasCrmSkus)
                                {
                                    List<string> papSkuIds = assignedPapLics.Select(s => s.ParentSKU).Distinct().Select(s => s.skuId).ToList();
                                    foreach (AssignedLicense al in srcUsr.assignedLicenses.Where(w => papSkuIds.Contains(w.skuId, StringComparer.OrdinalIgnoreCase)))
                                    {
                                        al.ExtReason = StringResources.GetString(-1797649479);
                                    }
                                    if (debug != null)
                                    {
                                        debug.Information(StringResources.GetString(-1797649492));
                                    }
                                    required.IsTeamMember = ActiveLicenseModel.CountPapalUserAsTeamMember;
                                    required.IsCrmLicensed = !ActiveLicenseModel.CountPapalUserAsTeamMember;
                                    required.IsPerAppAssumed = true;
                                    required.TeamMemberReason = StringResources.GetString(-1797650325);
                                    required.PapalSummary = papAddOn;
                                    if (debug != null)
                                    {
                                        debug.Information(StringResources.GetString(-1797650325));
                                    }
                                    currentMemberHandledAs.Append("usr =" + srcUsr?.id + StringResources.GetString(-1797650380));
                                    countRoleAssignments++;
                                    returnValue.Add(required);
                                    continue;
                                }
                                currentMemberHandledAs.Append(StringResources.GetString(-1797650420));
                            }

                            // Reached by users who hold CRM SKUs, or hold no per-app SKUs, and
                            // were not classified above.
                            if (ActiveLicenseModel.SingleAssignmentIgnoreSKULicenses.Keys.Count > 0)
                            {
                                //Determine if the only licenses assigned are to be ignored completely 
                                if (assignedLicenses.Select(s => s.skuId).Except(ActiveLicenseModel.SingleAssignmentIgnoreSKULicenses.Keys).Count() == 0)
                                {
                                    // An empty license list also passes the Except check.
                                    // singleLic is then null, and only the user is marked.
                                    AssignedLicense singleLic = assignedLicenses.FirstOrDefault();
                                    if (singleLic != null)
                                    {
                                        singleLic.Reason = "whitelist";
                                    }
                                    singleLic?.SetType(AssignedLicense.eLicTypes.ALTeamMemberWhitelisted, AssignedLicense.eLicTypes.ALUndefined);
                                    returnValue.Add(required);
                                    required.IsTeamMember = true;
                                    required.TeamMemberReason = "Assumed on whitelisted licenses";
                                    currentMemberHandledAs.Append(StringResources.GetString(-1797649331) + srcUsr?.id + StringResources.GetString(-1797650302));
                                    continue;
                                }
                            }

                            // Users holding a license that the tenant's SKUs could not resolve
                            // count as CRM-licensed, with no further checks.
                            if (nonDisabledLicensePlansNotFoundNOLOG)
                            {
                                required.IsTeamMember = false;
                                required.IsPerAppAssumed = false;
                                required.IsCrmLicensed = true;
                                currentMemberHandledAs.Append("nonTMbr =" + srcUsr?.id + "");
                                returnValue.Add(required);
                                continue;
                            }

                            required.IsTeamMember = false;
                            required.IsPerAppAssumed = false;
                            if (debug != null)
                            {
                                debug.Information(StringResources.GetString(-1797650166));
                            }
                            // CRM SKUs found through service plans make the user CRM-licensed, and
                            // those licenses get a resource reason text.
                            if (hasCrmSkus)
                            {
                                List<string> crmSkuIds = cPapLics.Select(s => s.ParentSKU).Distinct().Select(s => s.skuId).ToList();
                                foreach (AssignedLicense al in srcUsr.assignedLicenses.Where(w => crmSkuIds.Contains(w.skuId, StringComparer.OrdinalIgnoreCase)))
                                {
                                    al.ExtReason = StringResources.GetString(-1797649921);
                                }
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797649967));
                                }
                                required.IsCrmLicensed = true;
                            }
                            else
                            {
                                if (debug != null)
                                {
                                    debug.Information(StringResources.GetString(-1797649985));
                                }
                                // Without CRM SKUs the user is orphaned. The handling note records
                                // whether the user was a role user.
                                required.IsOrphaned = true;
                                if (pappRoleUpns.Contains(srcUsr.userPrincipalName))
                                {
                                    currentMemberHandledAs.Append(StringResources.GetString(-1797650113));
                                }
                                else
                                {
                                    currentMemberHandledAs.Append(StringResources.GetString(-1797650160));
                                }
                            }
                            returnValue.Add(required);
                            currentMemberHandledAs.Append(StringResources.GetString(-1797651832) + srcUsr?.id + " - !askuId.skuId!: " + string.Join(", ", assignedLicenses.Select(s => s.skuId).ToList()) + StringResources.GetString(-1797611178));
                        }
                        catch (Exception er)
                        {
                            if (debug != null)
                            {
                                debug.Error(StringResources.GetString(-1797650038), er);
                            }
                            // Any error while classifying one user marks that user CRM-licensed
                            // and adds it at most once. The remaining users continue.
                            required.IsTeamMember = false;
                            required.IsPerAppAssumed = false;
                            required.IsExternal = false;
                            required.IsOrphaned = false;
                            required.IsCrmLicensed = true;
                            if (!returnValue.Contains(required))
                            {
                                returnValue.Add(required);
                            }
                            currentMemberHandledAs.Append(StringResources.GetString(-1797651832) + srcUsr?.id + StringResources.GetString(-1797646751) + er.Message);
                        }
                    }
                    finally
                    {
                        if (debug != null)
                        {
                            // When a debugger exists, the finally block logs one line per user and
                            // picks the label by priority: per-app, team member, external,
                            // orphaned, otherwise the default label.
                            User handledUser = required;
                            try
                            {
                                currentMemberHandledAs.Append(StringResources.GetString(-1797646782) + assignedLicenses.Count + StringResources.GetString(-1797646795));
                                if (srcUsr.LicenseNamesCrmRelevant != null)
                                {
                                    currentMemberHandledAs.Append(string.Join(StringResources.GetString(-1797646814), srcUsr.LicenseNamesCrmRelevant.Select(k => k.Key)));
                                }
                            }
                            catch
                            {
                            }
                            if (handledUser.IsPerAppAssumed)
                            {
                                debug.Information(StringResources.GetString(-1797646805) + currentMemberHandledAs.ToString());
                            }
                            else if (handledUser.IsTeamMember)
                            {
                                debug.Information(StringResources.GetString(-1797646820) + currentMemberHandledAs.ToString());
                            }
                            else if (handledUser.IsExternal)
                            {
                                debug.Information(StringResources.GetString(-1797646605) + currentMemberHandledAs.ToString());
                            }
                            else if (handledUser.IsOrphaned)
                            {
                                debug.Information(StringResources.GetString(-1797646624) + currentMemberHandledAs.ToString());
                            }
                            else
                            {
                                debug.Information(StringResources.GetString(-1797646639) + currentMemberHandledAs.ToString());
                            }
                        }
                    }
                }
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Information(returnValue?.Count + StringResources.GetString(-1797646650));
                }
                return returnValue;
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error(StringResources.GetString(-1797650867), er);
                }
                // Errors outside the per-user handling, such as duplicate keys or a failed SKU
                // request, are rethrown with the GetTeamMemberList prefix.
                throw new Exception("GetTeamMemberList-: " + er.Message, er);
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// A factory of license resolved via standard uri api endpoint for microsoft
        /// </summary>
        /// <param name="ActiveLicenseModel"></param>
        /// <returns></returns>
        public SkuLicense SkuLicense(SKULicenseModelInfo ActiveLicenseModel)
        {
            IDebugger debug = null;
            if (this.ExternalDebuggerGuid != Guid.Empty)
            {
                debug = this.externalDebugger ?? Debugger.PluginDebugger(this.ExternalDebuggerGuid).SetMemberDebugging(StringResources.GetString(-1797646684), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                debug = this.externalDebugger ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797646684), null);
            }
            try
            {
                try
                {
                    // Both counts start unset and are always assigned below, either from consumed
                    // units or as 0.
                    SkuLicense returnValue = new SkuLicense();
                    List<SubscribedSku> subscribed = this.GetSubscribedSkus();
                    SubscribedSku team;
                    SubscribedSku user;
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("ReadOnlySKULicenses: " + string.Join(StringResources.GetString(-1797611165), ActiveLicenseModel.ReadOnlySKULicenses?.Keys.ToArray()));
                    }
                    // The first subscribed SKU that matches any read-only key through Like is the
                    // team SKU. A null key set gives no match.
                    team = subscribed.Where(s => ActiveLicenseModel.ReadOnlySKULicenses?.Keys.Where(k => s.skuId.Like(k)).FirstOrDefault() != null).FirstOrDefault();
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("Team-SKU: " + team);
                    }
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("Calling Active Model: " + ActiveLicenseModel.ActiveLicenseSKUID);
                    }
                    // The first SKU that matches the model's active SKU id through Like is the
                    // user SKU.
                    user = subscribed.Where(s => s.skuId.Like(ActiveLicenseModel.ActiveLicenseSKUID)).FirstOrDefault();
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("User-SKU: " + user);
                    }
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Information("User.Cap.: " + team?.capabilityStatus);
                        debug.Information("Team.Cap.: " + user?.capabilityStatus);
                    }

                    if (team != null)
                    {
                        // consumedUnits counts only when capabilityStatus equals Enabled, ignoring
                        // case. A missing SKU or any other status gives 0.
                        if ((team.capabilityStatus?.ToLower() ?? string.Empty) == MsGraphAPI.SkuCapabilityEnabled.ToLower())
                        {
                            returnValue.TeamLicenseCount = team.consumedUnits;
                        }
                        else
                        {
                            returnValue.TeamLicenseCount = 0;
                        }
                    }
                    else
                    {
                        returnValue.TeamLicenseCount = 0;
                    }
                    if (user != null)
                    {
                        if ((user.capabilityStatus?.ToLower() ?? string.Empty) == MsGraphAPI.SkuCapabilityEnabled.ToLower())
                        {
                            returnValue.OtherLicenseCount = user.consumedUnits;
                        }
                        else
                        {
                            returnValue.OtherLicenseCount = 0;
                        }
                    }
                    else
                    {
                        returnValue.OtherLicenseCount = 0;
                    }
                    return returnValue;
                }
                catch (Exception er)
                {
                    if (Debugger.DebuggingIsActive && debug != null)
                    {
                        debug.Error("Factory_GetSkuLicenseCount", er);
                    }
                    JSONGenericError jsonError = (JSONGenericError)er.Message;
                    if (jsonError != null)
                    {
                        throw new InvalidDataException(jsonError.error_description);
                    }
                    // Rethrown unchanged when the message does not convert to a JSON error.
                    throw;
                }
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                {
                    debug?.StopMemberDebugging();
                }
            }
        }

        internal T SendTypedRequest<T>(string inRequestUri, string inUri, HttpMethod inHttpMethod, MemoryStream postData)
        {
            Func<HttpRequestMessage> requestCall = delegate ()
            {
                string uri = string.Empty;
                // A relative path is joined to the endpoint and version; an absolute one is used
                // directly. Example: "/users/" with inUri "?$top=5" gives the endpoint, "/", the
                // version, then "/users?$top=5".
                if (!Uri.TryCreate(inRequestUri, UriKind.Absolute, out Uri outUri))
                {
                    uri = MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + @"/" + inRequestUri.Trim('/', '?') + (string.IsNullOrEmpty(inUri) ? string.Empty : @"?" + inUri.TrimStart('?'));
                }
                else
                {
                    uri = inRequestUri.Trim('/', '?') + (string.IsNullOrEmpty(inUri) ? string.Empty : @"?" + inUri.TrimStart('?'));
                }
                // A null method defaults to GET. The token is read each time the factory runs.
                HttpRequestMessage returnValue = new HttpRequestMessage(inHttpMethod ?? HttpMethod.Get, uri)
                {
                    Headers =
                    {
                        Authorization = new AuthenticationHeaderValue("Bearer",this.GetAccessToken())
                    },
                };
                return returnValue;
            };

            // postData, when given, becomes the JSON body in SendRequest on each attempt.
            Tuple<bool, string> requestResult = MsGraphAPI.SendWithRetries(requestCall, this.ExternalDebuggerGuid, postData, false, this.externalDebugger, null);
            if (requestResult.Item1)
            {
                // The cast through dynamic applies T's user-defined conversion from string at run
                // time. With T as string, the text is returned as is.
                return (T)(dynamic)requestResult.Item2;
            }
            else
            {
                throw new Exception(requestResult.Item2);
            }
        }
        /// <summary>
        /// Send a HTTP request to the Graph API endpoint with up to three attempts - a failed attempt is denoted by a false result flag
        /// </summary>
        /// <param name="requestCall"></param>
        /// <param name="debuggerGuid"></param>
        /// <param name="postData"></param>
        /// <param name="fireAndForget"></param>
        /// <param name="debug">Optional debugger - use this method only to operate within a context outside the plugin context</param>
        /// <param name="requestConfiguration"></param>
        /// <returns></returns>
        internal static Tuple<bool, string> SendWithRetries(Func<HttpRequestMessage> requestCall, Guid debuggerGuid, MemoryStream postData, bool fireAndForget, IDebugger debug, Action<HttpRequestMessage> requestConfiguration)
        {
            int i = 0;
            string errorText = null;
            while (i < 3)
            {
                try
                {
                    // The body is copied for every attempt, so each request gets its own stream
                    // and postData stays intact for the next try.
                    MemoryStream tempStream = null;
                    if (postData != null)
                    {
                        tempStream = new MemoryStream(postData.ToArray());
                        tempStream.Position = postData.Position;
                    }
                    // requestCall is invoked inside the try, so a failure to build the request,
                    // such as a token error, counts as a failed attempt. Token requests use this
                    // same method, so one outer attempt can involve up to three token posts.
                    Tuple<bool, string> requestResult = MsGraphAPI.SendRequest(requestCall.Invoke(), debuggerGuid, tempStream, fireAndForget, debug, requestConfiguration);
                    if (!requestResult.Item1)
                    {
                        // A failed response keeps its body as the error text, but a null body
                        // keeps the earlier text. Exceptions append their messages. Example:
                        // exception "x", then failed body "b", then exception "y" give "by".
                        errorText = requestResult.Item2 ?? errorText;
                        i++;
                    }
                    else
                    {
                        return requestResult;
                    }
                }
                catch (Exception fx)
                {
                    errorText += fx.Message;
                    i++;
                }
                // The one-second pause also follows the third failure, before the false result is
                // returned.
                System.Threading.Thread.Sleep(1000);
            }
            // errorText can be null here, for example after three fire-and-forget failures.
            return new Tuple<bool, string>(false, errorText);
        }
        /// <summary>
        /// Send a HTTPRequestMessage and return a value pair with a boolean value indicating a known managable status and a string wrapper
        /// </summary>
        /// <param name="request"></param>
        /// <param name="debuggerGuid"></param>
        /// <param name="postData"></param>
        /// <param name="fireAndForget"></param>
        /// <param name="debug"></param>
        /// <param name="requestConfiguration"></param>
        /// <returns></returns>
        internal static Tuple<bool, string> SendRequest(HttpRequestMessage request, Guid debuggerGuid, MemoryStream postData, bool fireAndForget, IDebugger debug, Action<HttpRequestMessage> requestConfiguration)
        {
            IDebugger internalDebug = null;
            if (debuggerGuid != Guid.Empty)
            {
                // Same debugger choice as the instance methods, except that the guid and debugger
                // come in as parameters because this method is static.
                internalDebug = debug ?? Debugger.PluginDebugger(debuggerGuid).SetMemberDebugging(StringResources.GetString(-1797646385), null);
            }
            else if (Debugger.DebuggingIsActive)
            {
                internalDebug = debug ?? Debugger.UserDebugger.SetMemberDebugging(StringResources.GetString(-1797646385), null);
            }
            try
            {
                if (Debugger.DebuggingIsActive && internalDebug != null)
                {
                    internalDebug.Information("Calling: " + request?.Method + " " + request?.RequestUri);
                }
                try
                {
                    if (postData != null)
                    {
                        // The whole buffer is sent from index 0, whatever the stream's Position.
                        // The content type is JSON.
                        request.Content = new ByteArrayContent(postData.ToArray(), 0, (int)postData.Length);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    }
                    if (requestConfiguration != null)
                    {
                        // Runs after the body is attached, so it can change headers or content
                        // before sending.
                        requestConfiguration.Invoke(request);
                    }
                    // Blocks on the shared static HttpClient until the response arrives.
                    var response = MsGraphAPI.httpClient.SendAsync(request).Result;
                    // Any status below 400 counts as success, and the body text is returned.
                    if ((int)response.StatusCode < 400)
                    {
                        string returnVal = response.Content.ReadAsStringAsync().Result;
                        if (Debugger.DebuggingIsActive && internalDebug != null)
                        {
                            internalDebug.Information("Response body: " + returnVal?.Length);
                        }
                        return new Tuple<bool, string>(true, returnVal);
                    }
                    // With fireAndForget set, a failing status skips reading the body and falls
                    // through to the (false, null) result.
                    if (!fireAndForget)
                    {
                        string error = response.Content.ReadAsStringAsync().Result;
                        if (Debugger.DebuggingIsActive && internalDebug != null)
                        {
                            internalDebug.Information(StringResources.GetString(-1797647257) + error);
                        }
                        return new Tuple<bool, string>(false, error);
                    }
                }
                catch (Exception er)
                {
                    // Send errors are logged and reported as (false, null), not thrown. Exceptions
                    // outside this inner try are logged by the outer catch and rethrown.
                    if (Debugger.DebuggingIsActive && internalDebug != null)
                    {
                        internalDebug.Information(StringResources.GetString(-1797647257) + er.Message);
                    }
                }
                return new Tuple<bool, string>(false, null);
            }
            catch (Exception er)
            {
                if (Debugger.DebuggingIsActive && internalDebug != null)
                {
                    internalDebug.Error(StringResources.GetString(-1797647266), er);
                }
                throw;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && internalDebug != null)
                {
                    internalDebug.StopMemberDebugging();
                }
            }
        }

        /// <summary>
        /// Creates the request posting a batch to the Graph API
        /// </summary>
        /// <returns></returns>
        private HttpRequestMessage CreateBatchRequest()
        {
            // Accept is JSON. The body is attached later by SendRequest from postData, and the
            // token is read again for each attempt.
            HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Post, MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + @"/$batch");
            returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
            returnValue.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return returnValue;
        }

        /// <summary>
        /// Creates the request retrieving the subscribed SKUs of the tenant
        /// </summary>
        /// <returns></returns>
        private HttpRequestMessage CreateSubscribedSkusRequest()
        {
            // The path segment comes from a resource. A new request is built for each attempt.
            HttpRequestMessage returnValue = new HttpRequestMessage(HttpMethod.Get, MsGraphAPI.apiEndPoint + @"/" + this.apiVersion + StringResources.GetString(-1797647324));
            returnValue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.GetAccessToken());
            return returnValue;
        }
    }
}

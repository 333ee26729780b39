/*
 * Gathers the licensing facts for one CRM organization and packs them into a
 * LicenseRequiredInformation result. The two builders, CreateLicenseRequiredInformation for hosted
 * code and CreateLicenseRequiredInformationForPlugin for plugins with an encrypted version string,
 * call the counting helpers in a fixed order. That order is: per-device entries from settings, the
 * per-user field and its user count, read-only counts from Microsoft Graph or FetchXML, per-site
 * counts, organization identity, license key and the current user's read-only state. Counts are
 * shared through the ManagedConnection, whose user-count cache is switched on for one build and
 * off in finally. A Graph team-member count is also kept in a settings record with a TTL.
 * GetAppendAppModuleRoles separately works out which security roles take part in user counting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.DPController;
using Storage.CrmDataProvider.Helper;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.Titan.Settings;
using Storage.CrmDataProvider.WebService;
using Storage.MSGraphAPI;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// Every member is static, so state lives only in the static fields below and in the
    /// ManagedConnection that each method receives. Methods that open a logger only create one
    /// while debugging is active, and all logging is skipped when that logger is null.
    /// </summary>
    public sealed class LicenseHelperDotNet
    {
        /// <summary>
        /// GetTeamMemberCountLocalCache compares Thread.CurrentThread.Name with this value. A
        /// thread carrying this name always gets no cached team count, so its callers recompute the
        /// count from Graph and then overwrite the cache record.
        /// </summary>
        private static string resetThreadName = "XXXXirDUiGXUYC9x4D6aNh7g";
        /// <summary>
        /// Settings key under which the team-member count cache record is read, written and blanked
        /// through SimpleSettings for the connection's product.
        /// </summary>
        public static string LTMCSettingsKey = "PTMCRMGLTMStore";
        public static int LocalTeamMemberCacheTimeout { get; private set; } = 168;

        /// <summary>
        /// Values are passed to GetComputerNameEx by ordinal, so the member order has to stay
        /// aligned with the native Win32 COMPUTER_NAME_FORMAT enumeration. Inserting or reordering
        /// members would make the native call return a different form of the name.
        /// </summary>
        [Serializable]
        public enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,        // Machine Name
            ComputerNameDnsHostname,    // DNS Hostname
            ComputerNameDnsDomain,      // DNS domain name
            ComputerNameDnsFullyQualified, // DNS fully-qualified name
            ComputerNamePhysicalNetBIOS,// Physical Machine Name
            ComputerNamePhysicalDnsHostname,// Physical DNS Hostname
            ComputerNamePhysicalDnsDomain,  // Physical DNS domain name
            ComputerNamePhysicalDnsFullyQualified // Physical DNS fully-qualified name
        }
        /// <summary>
        /// Lookup from numeric SKU codes to display names. -1 stands for an unknown code and 29 has
        /// no entry, so indexing with a code that is absent throws KeyNotFoundException; callers
        /// holding codes from outside should use TryGetValue.
        /// </summary>
        public static readonly Dictionary<int, string> KnownSKUTypes = new Dictionary<int, string>()
        {
            { -1, "Unknown" },
            { 1, "Express" },
            { 2, "Premium" },
            { 3, "Business" },
            { 4, "Utility" },
            { 5, "Extended" },
            { 6, "Basic" },
            { 7, "Starter" },
            { 8, "Reporter" },
            { 9, "Team" },
            { 10, "Facility_Equipment" },
            { 11, "CORE" },
            { 12, "Team_Collaboration" },
            { 13, "Device_CAL" },
            { 14, "User_CAL" },
            { 15, "SMS_Data_Input" },
            { 16, "Sales" },
            { 17, "Enterprise" },
            { 18, "Power_User" },
            { 19, "Professional" },
            { 20, "Enterprise_Collaboration" },
            { 21, "IE_Xpress" },
            { 22, "IE_Xpert" },
            { 23, "IE_Xtreme" },
            { 24, "IE_Basic" },
            { 25, "IG_Starter" },
            { 26, "IG_Express" },
            { 27, "IG_Premium" },
            { 28, "IG_Professional" },
            { 30, "S_Plus" },
            { 31, "Confidential" },
        };
        /// <summary>
        /// Lookup from numeric CAL type codes to names, with -1 for Unknown and 0 for None. The
        /// table is separate from KnownSKUTypes even where names repeat, such as Basic,
        /// Professional and Enterprise, so a code must be read against the right table.
        /// </summary>
        public static readonly Dictionary<int, string> KnownCalTypes = new Dictionary<int, string>()
        {
            { -1, "Unknown" },
            { 0, "None" },
            { 1, "Foundation" },
            { 2, "Sales_Professional" },
            { 3, "Sales_Enterprise" },
            { 4, "Sales_Internal_Usage" },
            { 5, "Small_Business" },
            { 6, "Professional" },
            { 7, "Enterprise" },
            { 8, "Web" },
            { 9, "Basic" },
            { 10, "Sharepoint" },
            { 11, "Workflow" },
            { 12, "Sharepoint_Workflow" },
        };

        /// <summary>
        /// Role id that forms the first key of legacyAppModulePrivileges.
        /// </summary>
        private static readonly Guid systemAdministratorRole = new Guid("627090ff-40a3-4053-8790-584edc5be201");
        /// <summary>
        /// Role ids paired with display names. AppModulePrivilegesPlugin returns this very
        /// instance, and both its keys and its count of five drive role filtering in
        /// GetAppendAppModuleRoles and AnalyzeAppendAppModuleRoles. Changing the entries changes
        /// which roles pass those filters.
        /// </summary>
        private static readonly Dictionary<Guid, string> legacyAppModulePrivileges = new Dictionary<Guid, string>()
        {
            {systemAdministratorRole,"System Administrator"},
            {new Guid("4ce3b8c1-debf-e311-89c4-00155d035303"),"Marketing Manager"},
            {new Guid("441f372c-5eb6-e311-8e97-00155d034e02"),"Sales Manager"},
            {new Guid("efa1bce5-5eb6-e311-8e97-00155d034e02"),"Service Manager"},
            {new Guid("aaf9286c-b9b3-e311-8e97-00155d034e02"),"CEO-Business Manager"}
        };
        /// <summary>
        /// Registry location that AppModulePrivilegesPlugin writes into a log message; the code in
        /// this class does not open it.
        /// </summary>
        private static string AppModuleRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSCRMServices\AccessTeams";

        public static string ResetThreadName
        {
            get { return resetThreadName; }
        }

        /// <summary>
        /// Lets code in the same assembly change the reset marker. A thread already named with the
        /// old value stops bypassing the cache once the value changes, because the comparison
        /// always reads the current field.
        /// </summary>
        internal static void SetResetThreadName(string threadName)
        {
            resetThreadName = threadName;
        }

        /// <summary>
        /// Returns the fully qualified DNS name of this computer (not necessarily unique)
        /// </summary>
        private static string GetComputerName()
        {
            try
            {
                // The buffer holds 260 characters, and the same capacity is passed by reference as
                // nSize so the native call knows how much it may write. Whatever the builder holds
                // after the call is returned without looking at the boolean result. Any exception,
                // for example when kernel32 cannot be loaded, yields an empty string instead.
                StringBuilder computerName = new StringBuilder(260);
                uint cnLength = 260;
                GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified, computerName, ref cnLength);
                return computerName.ToString();
            }
            catch
            { }
            return string.Empty;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, [Out] StringBuilder lpBuffer, ref UInt32 nSize);


        /// <summary>
        /// Get the build date from the assembly version
        /// </summary>
        private static DateTime GetApplicationBuildDate(Assembly a, IDebugger logger)
        {
            if (logger != null)
                logger.Information("Getting latest version from assembly");


            // A null assembly falls back to the executing assembly, which is the assembly holding
            // this class, not the caller's.
            Assembly a1 = a;
            if (a1 == default(Assembly))
            {
                if (logger != null)
                    logger.Information("Input assemly is null, using reported assembly");
                a1 = Assembly.GetExecutingAssembly();
            }

            if (logger != null)
                logger.Information("Assembly Full Name = " + a1.FullName);

            Version ver = a1.GetName().Version;

            // The build number counts days and the revision counts two-second steps from a fixed
            // base date. For example, Build 10 with Revision 1800 gives ten days plus 3600
            // seconds, which is ten days and one hour after the base.
            DateTime ret = new DateTime(2000, 1, 1);
            ret += TimeSpan.FromDays(ver.Build) + TimeSpan.FromSeconds(ver.Revision * 2);


            if (logger != null)
                logger.Information("Build = " + ret.ToString());

            // A zero build, a zero revision or a computed time that is not in the past is treated
            // as a default version number. In those cases the current local time is returned
            // instead, so the result is never later than the moment of the call.
            if ((ver.Build == 0) || (ver.Revision == 0) || (ret >= DateTime.Now))
            {
                if (logger != null)
                    logger.Information("Possible default build detected (Build=0,Revision=0), using current date");
                if (logger != null)
                    logger.Information("Build = " + ret.ToString());
                ret = DateTime.Now;

                return ret;
            }

            if (logger != null)
                logger.Information("Returning " + ret.ToString());
            return ret;
        }

        /// <summary>
        /// Get the build date from a version string
        /// </summary>
        private static DateTime GetApplicationBuildDate(string versionNumber, IDebugger logger)
        {
            if (logger != null)
                logger.Information("Version input = " + versionNumber);

            // Blank input throws ArgumentException, and text that Version cannot parse also
            // throws. The plugin builder catches either one and appends its message to the result
            // instead of setting a build date.
            if (string.IsNullOrWhiteSpace(versionNumber))
            {
                throw new ArgumentException("Can't use blank information to determine build version");
            }

            Version ver = new Version(versionNumber);

            if (logger != null)
                logger.Information("Version string = " + ver.ToString());

            DateTime ret = new DateTime(2000, 1, 1);
            // Same arithmetic as the assembly overload: "1.0.10.1800" gives ten days and one hour
            // after the base date, and the same zero-or-future rule then applies.
            ret += TimeSpan.FromDays(ver.Build) + TimeSpan.FromSeconds(ver.Revision * 2);

            if (logger != null)
                logger.Information("Build = " + ret.ToString());


            if ((ver.Build == 0) || (ver.Revision == 0) || (ret >= DateTime.Now))
            {
                if (logger != null)
                    logger.Information("Possible default build detected (Build=0,Revision=0), using current date - build = " + ret.ToString());
                ret = DateTime.Now;

                return ret;
            }

            if (logger != null)
                logger.Information("Returning " + ret.ToString());
            return ret;
        }

        private static bool ParseIPAddress(string versionNumber, IDebugger logger)
        {
            if (logger != null)
                logger.Information("IP = " + versionNumber);
            try
            {
                string[] splits = versionNumber.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length != 4) return false;

                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        int ipInt = int.Parse(splits[i]);
                        if ((ipInt < 0) || (ipInt > 255))
                            return false;
                    }
                    catch
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Convenience overload that discards the settings entity read by the worker method.
        /// </summary>
        private static List<string> GetLicenseSettingValue(ManagedConnection inParsedConnection, SettingsEntity outSettings)
        {
            return GetLicenseSettingValue(inParsedConnection, out SettingsEntity localDummy, outSettings);
        }

        /// <summary>
        /// outSettings hands back the entity that was used, so CreateLicenseRequiredInformation can
        /// reuse it for the per-user field and the license key without retrieving it again.
        /// </summary>
        private static List<string> GetLicenseSettingValue(ManagedConnection inParsedConnection, out SettingsEntity outSettings, SettingsEntity inRetSettings)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("GetLicenseSettingValue()", null);
            }

            if (logger != null)
                logger.Information("Reading license settings value");

            outSettings = null;
            // An entity supplied by the caller takes priority. Otherwise settings are retrieved
            // for the connection's current product, which is why CreateLicenseRequiredInformation
            // switches the product before calling this method.
            SettingsEntity settings = inRetSettings ?? SettingsEntity.RetrieveSettingsEntity(inParsedConnection.Product, eProductType.server, inParsedConnection, true, false);
            outSettings = settings;
            if (settings != null)
            {
                settings.RefreshUnsplitKey("ServerSideProductLicenseSettings");
                string value = settings.GetValue("ServerSideProductLicenseSettings", string.Empty, false, false);

                if (logger != null)
                    logger.Information("Value read = " + value);

                if (value != null)
                {
                    var values = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> ret = new List<string>();
                    foreach (string val in values)
                    {
                        if (!ParseIPAddress(val, logger))
                        {
                            ret.Add(val.Replace('@', '.').ToLower());
                        }
                    }

                    return ret;
                }
            }
            // A missing settings entity or a null setting value gives an empty list, and the
            // per-device count is then zero.
            return new List<string>();
        }

        /// <summary>
        /// Public wrapper that checks the flag for the user the connection is signed in as.
        /// </summary>
        public static bool CheckUserHasAccessFlagInternalPublic(string fldName, ManagedConnection inParsedConnection)
        {
            // Pass NULL as user -> that will utilise the CURRENT active user.
            return CheckUserHasAccessFlagInternal(fldName, inParsedConnection, null);
        }

        /// <summary>
        /// Check whether this user has access flag through their roles.
        /// If user is NULL checks access for the current crm connection user.
        /// </summary>
        /// <param name="fldName">crm field e.g. alvoria_IncludeReadOnlyUsersinLicencing</param>
        /// <param name="inParsedConnection">active connection</param>
        /// <param name="user">user to check</param>
        /// <returns></returns>
        private static bool CheckUserHasAccessFlagInternal(string fldName, ManagedConnection inParsedConnection, string user)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("CheckUserHasAccessFlag", null);
            }

            if (logger != null)
                logger.Information("Checking if user is EXCLUDED from being read-only");

            // AttachmentExtractor connections report no access straight away, before any CRM call
            // is made.
            if (inParsedConnection.Product == eProduct.AttachmentExtractor)
            {
                return false; // Never run by TechSupport as AttachmentExtractor
            }

            String userId = string.Empty;
            // A user string that parses as a GUID is checked as given. Null, empty or non-GUID
            // text falls back to the id of the connection's current CRM user, so a bad id silently
            // checks the signed-in user instead.
            if (!string.IsNullOrEmpty(user))
            {
                if (Guid.TryParse(user, out Guid parsedUserGuid))
                {
                    userId = parsedUserGuid.ToString();
                    if (logger != null)
                        logger.Information("User = " + userId);
                }
                else
                {
                    Guid gd = inParsedConnection.CrmCommunicator.GetCurrentCrmUser().UserId;
                    userId = gd.ToString();
                }
            }
            else
            {
                Guid gd = inParsedConnection.CrmCommunicator.GetCurrentCrmUser().UserId;
                userId = gd.ToString();
            }

            // The FetchXML selects roles whose flag field equals true and that are linked through
            // systemuserroles to the chosen systemuser. The field name is XML-escaped before
            // insertion, and the user id is always text produced by Guid.ToString.
            string fetchXML = @"<fetch mapping='logical'><entity name='role'><attribute name='roleid' /><filter><condition attribute='" + System.Security.SecurityElement.Escape(fldName) + @"' operator='eq' value='true' /></filter><link-entity name='systemuserroles' from='roleid' to='roleid'><link-entity name='systemuser' from='systemuserid' to='systemuserid' intersect='true'><filter><condition attribute='systemuserid' operator='eq' value='" + userId + @"' /></filter></link-entity></link-entity></entity></fetch>";

            try
            {
                if (logger != null)
                    logger.Information("Fetch XML = " + fetchXML);

                string strResult = inParsedConnection.CrmCommunicator.Fetch(fetchXML);
                // An empty fetch result means no matching role. Otherwise the XML is loaded into a
                // DataSet, and any row in its entity table means at least one of the user's roles
                // sets the flag. A missing entity table or any exception falls through to false.
                if (strResult == string.Empty)
                {
                    return false;
                }
                else
                {
                    DataSet ds = new DataSet();
                    StringReader reader = new StringReader(strResult);
                    ds.ReadXml(reader);
                    if (ds.Tables.Contains("entity"))
                    {
                        return ds.Tables["entity"].Rows.Count > 0;
                    }
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Resolves the systemuser field that marks per-user licensed users, or null when none
        /// applies.
        /// </summary>
        public static string GetPerUserLicensingField(ManagedConnection inParsedConnection, SettingsEntity inSettings = null)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("GetPerUserLicensingField()", null);
            }

            if (logger != null)
                logger.Information("Getting per user licensing field");

            // AttachmentExtractor never uses per-user licensing, so null is returned without
            // reading any settings.
            if (inParsedConnection.Product == eProduct.AttachmentExtractor)
            {
                return null;
            }

            SettingsEntity settings = inSettings ?? SettingsEntity.RetrieveSettingsEntity(inParsedConnection.Product, eProductType.server, inParsedConnection);
            string perUserField = null;
            if (settings != null)
            {
                settings.RefreshUnsplitKey("ServerSidePerUserLicensingField");
                perUserField = settings.GetValue("ServerSidePerUserLicensingField");
                // A non-empty value stored in CRM overrides the connection's default
                // PerUserFieldName. A default of "none", in any casing, becomes null.
                if (!string.IsNullOrEmpty(perUserField))
                {
                    if (logger != null)
                        logger.Information("Value read from CRM = " + perUserField);
                }
                else
                {
                    if (logger != null)
                        logger.Information("No override. Using default");
                    perUserField = inParsedConnection.InitParameters.PerUserFieldName;
                    if ((perUserField ?? string.Empty).ToLower() == "none") perUserField = null;

                    if (logger != null)
                        logger.Information("Value is = " + perUserField);
                }

                // Any name ending in "fullname", ignoring case, collapses to "fullname"; for
                // example "new_FullName" becomes "fullname". When no settings entity is found the
                // result stays null.
                if ((perUserField != null) && (perUserField.ToLower().EndsWith("fullname".ToLower())))
                    perUserField = "fullname";

                return perUserField;
            }

            return perUserField;
        }

        /// <summary>
        /// The passed entity is reused only when it belongs to the requested product; otherwise
        /// settings for inProduct are retrieved. An empty string is returned when no entity can be
        /// found.
        /// </summary>
        private static string GetLicenseKeySettingValue(ManagedConnection inParsedConnection, eProduct inProduct, SettingsEntity inSettings)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("GetLicenseKeySettingValue()", null);
            }

            if (logger != null)
                logger.Information("Reading license key value");

            SettingsEntity settings = inSettings;
            if ((settings == null) || (settings.Product != inProduct))
                settings = SettingsEntity.RetrieveSettingsEntity(inProduct, eProductType.server, inParsedConnection, false, false);
            if (settings != null)
            {
                settings.RefreshUnsplitKey("ActiveProductLicenceKey");
                return settings.GetValue("ActiveProductLicenceKey", string.Empty);
            }

            return string.Empty;
        }

        /// <summary>
        /// Granted licenses minus the users counted for the field. For example, 50 granted and 42
        /// counted give 8, and a count above the grant gives a negative number rather than zero.
        /// </summary>
        public static int GetFreePerUserLicenseCount(string inFieldName, int inGrantedPerUserLicenses, ManagedConnection inParsedConnection)
        {
            int licSubtract1 = GetCrmFullUserCount(inFieldName, inParsedConnection);

            int subracted = (inGrantedPerUserLicenses - licSubtract1);
            return subracted;
        }

        /// <summary>
        /// Counts the users returned for the field with access mode filter 0 and ignores the role
        /// lists in Item2.
        /// </summary>
        private static int GetCrmFullUserCount(string inFieldName, ManagedConnection inParsedConnection)
        {
            Tuple<List<string>, Dictionary<string, List<string>>> results =
                GetCrmFullUserCount(inParsedConnection, 0, inFieldName);

            return results.Item1.Count;
        }

        /// <summary>
        /// Overload chain: this method and the next discard out values and delegate to the
        /// four-argument version.
        /// </summary>
        private static int GetReadOnlyLicenseCountPerUser(string inFieldName, ManagedConnection inParsedConnection)
        {
            bool hasOnlyReadOnlyUsers = false;
            return GetReadOnlyLicenseCountPerUser(
                inFieldName,
                inParsedConnection,
                out hasOnlyReadOnlyUsers);
        }

        private static int GetReadOnlyLicenseCountPerUser(
            string inFieldName,
            ManagedConnection inParsedConnection,
            out bool outHasOnlyReadOnlyUsers)
        {
            IEnumerable<User> users = null;
            return GetReadOnlyLicenseCountPerUser(
                inFieldName,
                inParsedConnection,
                out outHasOnlyReadOnlyUsers,
                out users);
        }

        /// <summary>
        /// Counts users needing read-only licenses. With Graph available and no field name, it
        /// counts disabled directory accounts, or falls back to the SKU team license count. In
        /// every other case it counts CRM users with access mode filter 2. outUsers returns the
        /// Graph user list so that per-site counting can reuse it.
        /// </summary>
        private static int GetReadOnlyLicenseCountPerUser(
            string inFieldName,
            ManagedConnection inParsedConnection,
            out bool outHasOnlyReadOnlyUsers,
            out IEnumerable<User> outUsers)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("GetReadOnlyLicenseCountPerUser", null);
            }

            outHasOnlyReadOnlyUsers = false;
            IGraphApi client = null;

            var graphTenantId = string.Empty;
            var useMsGraph = false;
            int retValue = 0;

            outUsers = new List<User>();

            // Without the Graph cache, Graph is used when a tenant id comes from the init
            // parameters or, failing that, from CRM. Errors in that lookup are swallowed and
            // simply mean no Graph. With the cache in use, the cache's Enabled flag decides.
            if (inParsedConnection?.UseMsGraphCache != true)
            {
                try
                {
                    graphTenantId = inParsedConnection?.InitParameters?.GraphTenantId;
                    if (string.IsNullOrEmpty(graphTenantId) && inParsedConnection != null)
                        graphTenantId = SimpleSettings.GetGraphTenantIdFromCRM(inParsedConnection, 15);
                }
                catch
                {
                }
                useMsGraph = !string.IsNullOrEmpty(graphTenantId);
            }
            else
            {
                useMsGraph = inParsedConnection.MsGraphCache.Enabled;
            }

            // A non-empty field name sends control to the CRM count in the else branch, even when
            // Graph is available.
            if (useMsGraph && string.IsNullOrEmpty(inFieldName))
            {
                // MS Graph Section
                outHasOnlyReadOnlyUsers = true;

                if (logger != null)
                    logger.Information("MS Graph API Connection");

                try
                {
                    client = null;

                    // The connection's shared Graph cache is preferred when it is switched on, and
                    // its log output is routed to this method's logger. Otherwise a
                    // licensing-scope client is created for the tenant id, and new Guid throws on
                    // a malformed id, which the outer catch logs and rethrows.
                    if (inParsedConnection.UseMsGraphCache && inParsedConnection.MsGraphCache.Enabled)
                    {
                        client = inParsedConnection.MsGraphCache;
                        inParsedConnection.MsGraphCache.SetAlternativeDebugger(logger);
                    }
                    else
                        client = new MsGraphAPI(new Guid(graphTenantId), null, inParsedConnection.localDebugger, false, MsGraphAPI.Scope.Licensing);

                    if (inParsedConnection.CountUsersWithSecurityRolesOnly)
                    {
                        try
                        {
                            var crmDomains = inParsedConnection.GetCrmDomainNames(inParsedConnection);

                            bool useStrongMatching = false;
                            // An instance setting named UseStrongMatching with the value "1"
                            // restricts the Graph user list to the organization's CRM domain
                            // names. If the setting is missing or holds any other value, all users
                            // are fetched.
                            var qe = new QueryExpression("cesp_instancesetting");
                            qe.ColumnSet = new ColumnSet(StringResources.GetString(-1797607349));
                            qe.Criteria.AddCondition("cesp_name", ConditionOperator.Equal, "UseStrongMatching");
                            EntityCollection coll = inParsedConnection.CrmCommunicator.RetrieveMultiple(qe);

                            if (coll.Entities.Count > 0)
                            {
                                useStrongMatching = coll.Entities.Where(cc => cc.GetAttributeValue<string>("cesp_value") == "1").Count() > 0;
                            }

                            // TTL based Response caching
                            LocalLicenseCache cache = GetTeamMemberCountLocalCache(inParsedConnection);
                            // An unexpired cached count is returned before any Graph user call.
                            // outUsers then stays an empty list, which the builders later pass on
                            // as null to per-site counting.
                            if (cache != null)
                            {
                                if (logger != null)
                                    logger.Information($"Returning cached team count {cache.TeamMemberCount}, TTL={cache.TeamMemberCountCreated}");
                                retValue = cache.TeamMemberCount;
                                return retValue;
                            }

                            IEnumerable<User> allUsers = null;

                            if (useStrongMatching)
                            {
                                allUsers = client.GetUsers(crmDomains).Users;
                            }
                            else
                            {
                                allUsers = client.GetUsers().Users;
                            }

                            outUsers = allUsers;
                            // Disabled accounts make up the read-only count, so 120 users with 15
                            // disabled give 15. The count is written to the local cache before it
                            // is returned, so later calls within the TTL skip Graph.
                            var join = allUsers.Where(u => !u.AccountEnabled);

                            // Save Team Member Count @TTL
                            LicenseHelperDotNet.SetTeamMemberCountLocalCache(
                                    inParsedConnection,
                                    join.Count());

                            retValue = join.Count();

                        }
                        catch (Exception)
                        {
                            // Any failure in the role-only path, including the instance-setting
                            // query, falls back to the team license count of the SKU model from
                            // the init parameters, or of the default model when none is set.
                            if (logger != null)
                                logger.Information("Failed using new Graph API, getting count of accounts disabled");
                            retValue = client.SkuLicense(inParsedConnection?.InitParameters?.SKULicenseModelInfo
                                                ?? SKULicenseModel.DefaultModel).TeamLicenseCount;
                        }

                        return retValue;
                    }

                    // Without role-only counting, the SKU team license count is the result.
                    retValue = client.SkuLicense(inParsedConnection?.InitParameters?.SKULicenseModelInfo
                                                ?? SKULicenseModel.DefaultModel).TeamLicenseCount;
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.Information("MS Graph connect failed:" + ex.Message);
                    // Graph failures are rethrown. Both builders catch them, mark the result
                    // invalid and append the error text to Message.
                    throw;
                }
                // MS Graph Section
            }
            else
            {
                // Uses access mode filter 2 with no field name; a cached list from
                // GetCrmFullUserCount is reused when one is available.
                var innerRetval = GetCrmFullUserCount(inParsedConnection, 2, null).Item1.Count;
                return innerRetval;
            }

            return retValue;
        }

        /// <summary>
        /// Returns CRM user ids in Item1 and per-user role names in Item2 for one access mode
        /// filter and field. Results are reused through a per-connection dictionary while
        /// EnableUserCountCache is on, which the builders switch on only for the length of one
        /// build.
        /// </summary>
        internal static Tuple<List<string>, Dictionary<string, List<string>>> GetCrmFullUserCount(
            ManagedConnection inParsedConnection,
            int inAccessModeFilter,
            string inFieldName)
        {
            // The key joins the filter, the field and the organisation name with no separators, so
            // filter 0, no field and organisation "org1" give "0org1".
            string cacheKey = string.Concat(
                inAccessModeFilter,
                inFieldName,
                inParsedConnection.InitParameters.OrganisationName);

            if (inParsedConnection.EnableUserCountCache)
            {
                // Only non-empty cached lists are returned, so an empty result is fetched again on
                // every call.
                if (inParsedConnection._userCountCache.ContainsKey(cacheKey))
                {
                    if (inParsedConnection._userCountCache[cacheKey].Item1.Count > 0)
                        return inParsedConnection._userCountCache[cacheKey];
                }
            }

            Tuple<List<string>, Dictionary<string, List<string>>> accounts =
                LicenseHelperDotNet.GetCrmFullUserCountInternal<string>(
                    inParsedConnection,
                    (c) => new List<string>(),
                    (s1, s2, s3) => new Dictionary<string, List<string>>(),
                    null,
                    inAccessModeFilter,
                    inFieldName,
                    false);

            if (inParsedConnection.EnableUserCountCache)
            {
                // Only the first result stored under a key is kept; later results for the same key
                // do not replace it.
                if (!inParsedConnection._userCountCache.ContainsKey(cacheKey))
                    inParsedConnection._userCountCache.Add(cacheKey, accounts);
            }

            return accounts;
        }

        /// <summary>
        /// Builds the FetchXML queries for counting users and leaves running them to the caller.
        /// fetchHandler runs a query and returns items; fetchAggreagteHandler runs a query with an
        /// attribute and an entity name and returns items with role names. Query failures are
        /// swallowed, so partial or empty results come back instead of exceptions.
        /// </summary>
        public static Tuple<List<T>, Dictionary<T, List<string>>> GetCrmFullUserCountInternal<T>(
            ManagedConnection inParsedConnection,
            Func<string, List<T>> fetchHandler,
            Func<string, string, string, Dictionary<T, List<string>>> fetchAggreagteHandler,
            IEqualityComparer<T> inComparer = null,
            int inAccessModeFilter = 0,
            string inPerUserFieldName = null,
            bool includeRoleNames = false
            )
        {
            var systemUsers = new List<T>();

            List<T> readOnlyAccounts = new List<T>();
            Dictionary<T, List<string>> readOnlyNames = new Dictionary<T, List<string>>();

            // When role names are requested, the role filter specification is dropped, so roles
            // are no longer narrowed by it in the queries below.
            var roleFilterSpecification = StringResources.GetString(-1797606189);

            if (includeRoleNames)
                roleFilterSpecification = null;

            // The markers are placeholders appended to the builder and later swapped with Replace
            // for fragments or empty text. This lets one builder's text serve as several query
            // variants.
            string roleNamesMarker = StringResources.GetString(-1797619072);
            string roleNamesEndMarker = StringResources.GetString(-1797618844);
            string privilegeFilterMarker = StringResources.GetString(-1797618865);
            string appModuleRolesMarker = StringResources.GetString(-1797618898);
            string roleNamesFragment = StringResources.GetString(-1797618701);
            string roleNamesEndFragment = StringResources.GetString(-1797618807);
            string privilegeFilterFragment = StringResources.GetString(-1797619614);
            string perUserFieldName = System.Security.SecurityElement.Escape(inPerUserFieldName);

            StringBuilder sbWhereIn2 = new StringBuilder();
            StringBuilder sbFetch = new StringBuilder(StringResources.GetString(-1797619561));
            sbFetch.Append(StringResources.GetString(-1797619353));
            sbFetch.Append(StringResources.GetString(-1797619382));
            sbFetch.Append(StringResources.GetString(-1797619439));
            sbFetch.Append(StringResources.GetString(-1797619202));
            sbFetch.Append(StringResources.GetString(-1797619257));
            sbFetch.Append(StringResources.GetString(-1797619287));
            sbFetch.Append(StringResources.GetString(-1797616005));
            // The per-user field condition is only added when a field name is given, using the
            // name that was XML-escaped above.
            if (!string.IsNullOrWhiteSpace(inPerUserFieldName))
                sbFetch.Append(StringResources.GetString(-1797616064) + perUserFieldName + StringResources.GetString(-1797616093));
            sbFetch.Append(StringResources.GetString(-1797616082));
            // The access mode filter is inserted as a plain number.
            sbFetch.Append(StringResources.GetString(-1797616117) + inAccessModeFilter + StringResources.GetString(-1797605400));
            sbFetch.Append(StringResources.GetString(-1797615927));
            if (!string.IsNullOrWhiteSpace(inPerUserFieldName))
                sbFetch.Append(StringResources.GetString(-1797615751) + perUserFieldName + StringResources.GetString(-1797615805));
            sbFetch.Append(StringResources.GetString(-1797615830));

            var appModule = inParsedConnection.AppModuleAndUnrelevantRoles;

            // In role-only counting the query also joins roles. App-module role ids become an
            // inclusion list, and when there are none, sbWhereIn2 is set to null and its
            // placeholder is later replaced with empty text.
            if (inParsedConnection.CountUsersWithSecurityRolesOnly)
            {
                appModule = inParsedConnection.AppModuleAndUnrelevantRoles;

                sbFetch.Append(StringResources.GetString(-1797615847) + roleFilterSpecification + StringResources.GetString(-1797605895));
                sbFetch.Append(roleNamesMarker);
                sbFetch.Append(privilegeFilterMarker);
                sbFetch.Append(appModuleRolesMarker);

                if ((appModule?.Count ?? 0) > 0)
                {
                    sbWhereIn2.Append(StringResources.GetString(-1797615700));
                    sbWhereIn2.Append(StringResources.GetString(-1797615735));
                    // Each role id is formatted and wrapped in fragments from StringResources, and
                    // all of them are concatenated without separators.
                    sbWhereIn2.Append(string.Join(string.Empty, appModule.Select(x => StringResources.GetString(-1797607228) + x.ToString(StringResources.GetString(-1797607242)) + StringResources.GetString(-1797607234)).ToArray()));
                    sbWhereIn2.Append(StringResources.GetString(-1797616571));
                    sbWhereIn2.Append(StringResources.GetString(-1797616580));
                }
                else
                {
                    sbWhereIn2 = null;
                }

                sbFetch.Append(roleNamesEndMarker);
                sbFetch.Append(roleNamesEndFragment);
            }
            sbFetch.Append(StringResources.GetString(-1797616622));
            sbFetch.Append(StringResources.GetString(-1797616640));

            // Main query: it includes role name fragments only when includeRoleNames is set, keeps
            // the app-module list and has no privilege filter.
            string queryString = sbFetch.ToString()
                .Replace(roleNamesMarker, includeRoleNames ? roleNamesFragment : string.Empty)
                .Replace(roleNamesEndMarker, includeRoleNames ? roleNamesEndFragment : string.Empty)
                .Replace(appModuleRolesMarker, sbWhereIn2?.ToString() ?? string.Empty)
                .Replace(privilegeFilterMarker, string.Empty);

            // Aggregate query: it always includes role name fragments and the privilege filter but
            // never the app-module list, and is used to collect role names per user.
            string queryAggregateString = sbFetch.ToString()
                .Replace(roleNamesMarker, roleNamesFragment)
                .Replace(roleNamesEndMarker, roleNamesEndFragment)
                .Replace(appModuleRolesMarker, string.Empty)
                .Replace(privilegeFilterMarker, privilegeFilterFragment);

            string queryDistinctString = null;
            string queryDistinctString2 = null;

            // Keys are compared with EntityOrStringUnionComparer<T>, so merging role lists for the
            // same user depends on that comparer's idea of equality.
            Dictionary<T, List<string>> roleNames = new Dictionary<T, List<string>>(new EntityOrStringUnionComparer<T>());

            // In role-only counting a second pair of queries is built on a fresh builder with
            // extra link fragments and three closing fragments at the end. It selects read-only
            // accounts and their role names.
            if (inParsedConnection.CountUsersWithSecurityRolesOnly)
            {
                sbFetch = new StringBuilder(StringResources.GetString(-1797619561));
                sbFetch.Append(StringResources.GetString(-1797619353));
                sbFetch.Append(StringResources.GetString(-1797619382));
                sbFetch.Append(StringResources.GetString(-1797619439));
                sbFetch.Append(StringResources.GetString(-1797619202));
                sbFetch.Append(StringResources.GetString(-1797619257));
                sbFetch.Append(StringResources.GetString(-1797619287));
                sbFetch.Append(StringResources.GetString(-1797616005));
                if (!string.IsNullOrWhiteSpace(inPerUserFieldName))
                    sbFetch.Append(StringResources.GetString(-1797616397) + perUserFieldName + StringResources.GetString(-1797616093));
                sbFetch.Append(StringResources.GetString(-1797616082));
                sbFetch.Append(StringResources.GetString(-1797616117) + inAccessModeFilter + StringResources.GetString(-1797605400));
                sbFetch.Append(StringResources.GetString(-1797615927));
                if (!string.IsNullOrWhiteSpace(inPerUserFieldName))
                    sbFetch.Append(StringResources.GetString(-1797615751) + perUserFieldName + StringResources.GetString(-1797615805));
                sbFetch.Append(StringResources.GetString(-1797615830));
                sbFetch.Append(StringResources.GetString(-1797616404));
                sbFetch.Append(StringResources.GetString(-1797616269));
                sbFetch.Append(StringResources.GetString(-1797616306) + roleFilterSpecification + StringResources.GetString(-1797616145));
                sbFetch.Append(roleNamesMarker);
                sbFetch.Append(privilegeFilterMarker);
                sbFetch.Append(appModuleRolesMarker);
                sbFetch.Append(roleNamesEndMarker);
                sbFetch.Append(roleNamesEndFragment);
                sbFetch.Append(roleNamesEndFragment);
                sbFetch.Append(roleNamesEndFragment);
                sbFetch.Append(StringResources.GetString(-1797616622));
                sbFetch.Append(StringResources.GetString(-1797616640));

                queryDistinctString = sbFetch.ToString()
                    .Replace(roleNamesMarker, includeRoleNames ? roleNamesFragment : string.Empty)
                    .Replace(roleNamesEndMarker, includeRoleNames ? roleNamesEndFragment : string.Empty)
                    .Replace(appModuleRolesMarker, sbWhereIn2?.ToString() ?? string.Empty)
                    .Replace(privilegeFilterMarker, string.Empty);

                queryDistinctString2 = sbFetch.ToString()
                    .Replace(roleNamesMarker, roleNamesFragment)
                    .Replace(roleNamesEndMarker, roleNamesEndFragment)
                    .Replace(appModuleRolesMarker, string.Empty)
                    .Replace(privilegeFilterMarker, privilegeFilterFragment);
            }

            // The main fetch runs first. Both fetches share one try, so a failure in the main
            // fetch leaves both lists empty and skips the read-only fetch.
            try
            {
                systemUsers = fetchHandler(queryString);

                if (!string.IsNullOrWhiteSpace(queryDistinctString))
                {
                    // read only users = partial Full/Reservation type of assignmet - need additional handling
                    readOnlyAccounts = fetchHandler(queryDistinctString);
                    // Read-only accounts are marked according to their item type. Entities get a
                    // greenfield_override attribute set to "read-only", while any other type gets
                    // an empty role list in readOnlyNames.
                    if (typeof(T) == typeof(Entity))
                        foreach (T entReadOnly in readOnlyAccounts)
                            ((Entity)(object)entReadOnly).Attributes.Add("greenfield_override", "read-only");
                    else
                        foreach (T objReadonly in readOnlyAccounts)
                            readOnlyNames.Add(objReadonly, new List<string>());
                }
            }
            catch
            { }

            // Role names are only gathered in role-only counting without a per-user field. Each
            // name from the aggregate query gets a suffix, and the lists for a repeated key are
            // merged with Union so names are not repeated.
            if (inParsedConnection.CountUsersWithSecurityRolesOnly && string.IsNullOrWhiteSpace(inPerUserFieldName))
            {
                try
                {
                    foreach (KeyValuePair<T, List<string>> kvp in fetchAggreagteHandler(queryAggregateString, StringResources.GetString(-1797607387), "role"))
                    {
                        if (!roleNames.ContainsKey(kvp.Key))
                        {
                            roleNames.Add(kvp.Key, kvp.Value.Select(cc => cc + StringResources.GetString(-1797607292)).ToList());
                        }
                        else
                        {
                            roleNames[kvp.Key] = roleNames[kvp.Key].Union(kvp.Value.Select(cc => cc + StringResources.GetString(-1797607292)).ToList()).ToList();
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(queryDistinctString2))
                    {
                        // Read-only role names get a different suffix from full ones, so one
                        // user's list can show both kinds side by side.
                        Dictionary<T, List<string>> dicNA = fetchAggreagteHandler(queryDistinctString2, StringResources.GetString(-1797607387), "role");

                        if (typeof(T) == typeof(Entity))
                            foreach (T entNonUser in readOnlyNames.Keys)
                                ((Entity)(object)entNonUser).Attributes.Add("greenfield_override", "read-only");
                        else
                            foreach (KeyValuePair<T, List<string>> kvp in dicNA)
                                readOnlyNames[kvp.Key] = kvp.Value;

                        foreach (KeyValuePair<T, List<string>> kvp in readOnlyNames)
                        {
                            if (!roleNames.ContainsKey(kvp.Key))
                            {
                                roleNames.Add(kvp.Key, kvp.Value.Select(cc => cc + StringResources.GetString(-1797607056)).ToList());
                            }
                            else
                            {
                                roleNames[kvp.Key] = roleNames[kvp.Key].Union(kvp.Value.Select(cc => cc + StringResources.GetString(-1797607056)).ToList()).ToList();
                            }
                        }
                    }
                }
                catch
                { }
            }

            // Full and read-only accounts are merged with Union, using inComparer when one is
            // given. For example, ids [a, b] and [b, c] give [a, b, c].
            List<T> ss = null;
            if (inComparer != null)
                ss = systemUsers.Union(readOnlyAccounts, inComparer).ToList();
            else
                ss = systemUsers.Union(readOnlyAccounts).ToList();

            return new Tuple<List<T>, Dictionary<T, List<string>>>(
                ss
                , roleNames ?? new Dictionary<T, List<string>>()
            );
        }

        /// <summary>
        /// Overwrites the cache record with an empty string without checking EnableLocalTMCache.
        /// Exceptions reach the caller, unlike in ClearTeamMemberCountLocalCache.
        /// </summary>
        public static void ClearLocalTeamMemberCache(
            ManagedConnection inMC)
        {
            SimpleSettings.Upsert(
                inMC.Product,
                LicenseHelperDotNet.LTMCSettingsKey,
                inMC,
                string.Empty);
        }

        /// <summary>
        /// Returns null, meaning the count must be recomputed, when local caching is off, when
        /// called on the reset thread, when no record exists, when the record is older than
        /// LocalTMCacheTTL hours or when anything throws.
        /// </summary>
        public static LocalLicenseCache GetTeamMemberCountLocalCache(ManagedConnection inMC)
        {
            if (!inMC.EnableLocalTMCache)
                return null;
            try
            {
                if (Thread.CurrentThread.Name == LicenseHelperDotNet.ResetThreadName)
                    return null;

                var cacheRecord = SimpleSettings.RetrieveSingleSettingsKey(
                    inMC.Product,
                    LicenseHelperDotNet.LTMCSettingsKey,
                    inMC,
                    null);

                if (!string.IsNullOrWhiteSpace(cacheRecord))
                {
                    LocalLicenseCache cache = LocalLicenseCache.Load(cacheRecord);
                    // Expiry uses UTC and hours. A record created at 10:00 UTC with a TTL of 2 is
                    // served until 12:00 UTC and ignored after that.
                    if (cache.TeamMemberCountCreated.AddHours(
                        inMC.LocalTMCacheTTL) < DateTime.UtcNow)
                    {
                        return null;
                    }
                    else
                        return cache;
                }
            }
            catch (Exception)
            { }
            return null;
        }


        /// <summary>
        /// Stores the team-member count. A still-valid record is updated in place, otherwise a new
        /// LocalLicenseCache is saved. Errors are swallowed, so a failed write only means the next
        /// read recomputes the count.
        /// </summary>
        public static void SetTeamMemberCountLocalCache(
           ManagedConnection inMC,
           int inTMCount)
        {
            if (!inMC.EnableLocalTMCache)
                return;

            try
            {
                LocalLicenseCache cache = GetTeamMemberCountLocalCache(inMC) ?? new LocalLicenseCache();

                cache.TeamMemberCount = inTMCount;

                SimpleSettings.Upsert(
                    inMC.Product,
                    LicenseHelperDotNet.LTMCSettingsKey,
                    inMC,
                    cache.Save());
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Behaves like ClearLocalTeamMemberCache, but only when caching is enabled, and errors are
        /// swallowed.
        /// </summary>
        public static void ClearTeamMemberCountLocalCache(
            ManagedConnection inMC)
        {
            if (!inMC.EnableLocalTMCache)
                return;

            try
            {
                SimpleSettings.Upsert(
                   inMC.Product,
                   LicenseHelperDotNet.LTMCSettingsKey,
                   inMC,
                   string.Empty);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Computes the per-site count together with the team-member count. Team members come from
        /// the cache or from Graph. The per-site count is then either the role-only user count
        /// reduced by the team count or the granted license count reduced by it. Item2 carries the
        /// Graph user list when one was fetched.
        /// </summary>
        private static Tuple<int, List<User>> GetReadOnlyLicenseCountPerSite(ManagedConnection inParsedConnection, out int outTeamLicenses, RetrieveLicenseInfoResponse inLicenseInfo, IEnumerable<User> users)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("GetReadOnlyLicenseCountPerSite", null);
            }

            if (logger != null)
                logger.Information("Get read only license count per site using graph");

            List<User> userList = null;
            int team = 0;
            outTeamLicenses = 0;

            IGraphApi client = null;
            string graphTenantId = null;
            bool useMsGraph = false;

            // Same Graph decision as in GetReadOnlyLicenseCountPerUser: a tenant id when there is
            // no cache, the cache's Enabled flag otherwise.
            if (inParsedConnection?.UseMsGraphCache != true)
            {
                try
                {
                    graphTenantId = inParsedConnection?.InitParameters?.GraphTenantId;
                    if (string.IsNullOrEmpty(graphTenantId) && inParsedConnection != null)
                        graphTenantId = SimpleSettings.GetGraphTenantIdFromCRM(inParsedConnection, 15);
                }
                catch
                {
                }
                useMsGraph = !string.IsNullOrEmpty(graphTenantId);
            }
            else
            {
                useMsGraph = inParsedConnection.MsGraphCache.Enabled;
            }
            if (useMsGraph)
            {
                if (logger != null)
                    logger.Information("MS Graph API Connection");

                try
                {
                    client = null;

                    if (inParsedConnection.UseMsGraphCache && inParsedConnection.MsGraphCache.Enabled)
                    {
                        client = inParsedConnection.MsGraphCache;
                        inParsedConnection.MsGraphCache.SetAlternativeDebugger(logger);
                    }
                    else
                        client = new MsGraphAPI(new Guid(graphTenantId), null, inParsedConnection.localDebugger, false, MsGraphAPI.Scope.Licensing);

                    // A cached team count skips Graph and leaves userList null, so callers fall
                    // back to Item1 for the per-site number.
                    LocalLicenseCache cache = GetTeamMemberCountLocalCache(inParsedConnection);
                    if (cache != null)
                    {
                        if (logger != null)
                            logger.Information($"Returning cached team count {cache.TeamMemberCount}, TTL={cache.TeamMemberCountCreated}");
                        team = cache.TeamMemberCount;
                    }
                    else
                    {
                        // Users already fetched in GetReadOnlyLicenseCountPerUser are handed on to
                        // GetTeamMembersInCrm, with null when there were none.
                        userList = client?.GetTeamMembersInCrm(
                                        inParsedConnection,
                                        false,
                                        users,
                                        null)?.ToList();

                        if (logger != null)
                            logger.Information(
                                $"CRM Users Present On MS = {userList.Where(cc => cc.AccountEnabled).Count()}, " +
                                $"Users Pending or Invited to CRM = {userList.Where(cc => cc.IsGuestUser == true && cc.RefreshTokensValidFromDateTime == null).Count()}, " +
                                $"Users Invited to CRM, Pending Approval = {userList.Where(cc => cc.IsGuestUser == true && cc.RefreshTokensValidFromDateTime != null && cc.AccountEnabled == false).Count()}, " +
                                $"Users Invited to CRM, Approved = {userList.Where(cc => cc.IsGuestUser == true && cc.RefreshTokensValidFromDateTime != null && cc.AccountEnabled == true).Count()}, " +
                                $"Users Unknown status = {userList.Where(cc => (cc.IsGuestUser != true || cc.RefreshTokensValidFromDateTime == null) && cc.AccountEnabled == false).Count()}"
                                );

                        // Because ?? binds more loosely than ||, a user counts when IsGuestUser is
                        // true, or, when IsGuestUser is null, when the account is disabled;
                        // IsGuestUser false excludes the user. The result is cached before being
                        // used.
                        team = userList != null ? userList.Where(
                             u => (bool)(u.IsGuestUser ?? false || !u.AccountEnabled)
                             ).Count() : 0;
                        // Save Team Member Count @TTL
                        LicenseHelperDotNet.SetTeamMemberCountLocalCache(
                                    inParsedConnection,
                                    team);
                    }
                    // outTeamLicenses is only set on the Graph path; without Graph it stays 0.
                    outTeamLicenses = team;
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.Information("MS Graph connect failed:" + ex.Message);
                    throw;
                }
            }

            // In role-only counting, the full user count is reduced by the team count only when it
            // is larger. A full count of 40 with a team count of 5 gives 35, while 3 with 5 stays
            // 3.
            if (inParsedConnection.CountUsersWithSecurityRolesOnly)
            {
                List<string> result = GetCrmFullUserCount(inParsedConnection, 0, null).Item1;

                if (result.Count > team)
                {
                    return new Tuple<int, List<User>>(result.Count - team, userList);
                }
                else
                    return new Tuple<int, List<User>>(result.Count, userList);
            }
            // Without role-only counting, the result is the granted licenses from
            // RetrieveLicenseInfo with AccessMode 0, fetched here when not supplied, minus the
            // team count. For example, 100 granted and 5 team give 95.
            if (inLicenseInfo == null)
            {
                RetrieveLicenseInfoRequest req = new RetrieveLicenseInfoRequest();
                req.AccessMode = 0;
                inLicenseInfo = (RetrieveLicenseInfoResponse)inParsedConnection.CrmCommunicator.Execute(req);
            }
            return new Tuple<int, List<User>>(inLicenseInfo.GrantedLicenseCount - team, userList);
        }

        private static string GetProductLicenseName(eProduct inProduct)
        {
            return SettingsEntity.ProductLicenseNames[inProduct].ToString();
        }

        /// <summary>
        /// Reads UninstallSettings.xml under the install path and returns the lowercased,
        /// de-duplicated text of each child of UninstallFolders. A missing file or node gives an
        /// empty list, and an error returns whatever had been gathered so far. The list's count
        /// becomes RequiredADBasedLicences.
        /// </summary>
        private static List<string> GetAppModuleApplications()
        {
            List<string> ret = new List<string>();
            try
            {
                string folderpath = Path.Combine(DPRegistryController.ApplicationInstallationPath, "UninstallSettings.xml");
                if (File.Exists(folderpath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(folderpath);
                    XmlNode node = XmlHelper.FindNode("UninstallFolders", doc.ChildNodes);
                    if (node != null)
                    {
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            string folder = childNode.InnerText.ToLower();
                            if (!ret.Contains(folder))
                            {
                                ret.Add(folder);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// Treats the IsCrmConnected value under the application's HKLM key as a folder path and
        /// returns that folder's creation time. A missing key, value or folder gives
        /// DateTime.MinValue. Opening the key happens outside the try, so errors there reach the
        /// caller.
        /// </summary>
        private static DateTime GetRegistryCreateDate(IDebugger logger)
        {
            string regRootPath = DPRegistryController.ApplicationRegistryRoot;
            RegistryKey rk = null;
            rk = Registry.LocalMachine.OpenSubKey(regRootPath);

            string path = null;
            if (rk != null)
            {
                path = rk.GetValue("IsCrmConnected", string.Empty).ToString();
            }

            if (logger != null)
                logger.Information("CRM path = " + path);

            try
            {
                if (logger != null)
                    logger.Information("Checking for existance of CRM folder");

                if (Directory.Exists(path))
                {
                    if (logger != null)
                        logger.Information("Folder exists. Aquire folder creation date");

                    return Directory.GetCreationTime(path);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Information("Error getting CRM creation date:" + ex.Message);
            }

            if (logger != null)
                logger.Information("Assuming default value of DateTime.MinValue");

            return DateTime.MinValue;
        }

        /// <summary>
        /// Function to detect read only state
        /// </summary>
        /// <param name="inUserId"></param>
        /// <param name="inParsedConnection"></param>
        /// <returns></returns>
        private static bool IsReadOnlyUser(Guid inUserId, ManagedConnection inParsedConnection)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("IsReadOnlyUser", null);
            }

            // Graph path: one attribute of the user is read from CRM and the Graph client decides
            // from it whether the user is read-only. Errors are logged and rethrown.
            string graphTenantId = null;
            bool useMsGraph = false;
            if (inParsedConnection?.UseMsGraphCache != true)
            {
                try
                {
                    graphTenantId = inParsedConnection?.InitParameters?.GraphTenantId;
                    if (string.IsNullOrEmpty(graphTenantId) && inParsedConnection != null)
                        graphTenantId = SimpleSettings.GetGraphTenantIdFromCRM(inParsedConnection, 15);
                }
                catch
                {
                }
                useMsGraph = !string.IsNullOrEmpty(graphTenantId);
            }
            else
            {
                useMsGraph = inParsedConnection.MsGraphCache.Enabled;
            }
            if (useMsGraph)
            {
                if (logger != null)
                    logger.Information("MS Graph API Connection");

                try
                {
                    IGraphApi client = null;

                    if (inParsedConnection.UseMsGraphCache && inParsedConnection.MsGraphCache.Enabled)
                    {
                        client = inParsedConnection.MsGraphCache;
                        inParsedConnection.MsGraphCache.SetAlternativeDebugger(logger);
                    }
                    else
                        client = new MsGraphAPI(new Guid(graphTenantId), null, inParsedConnection.localDebugger, false, MsGraphAPI.Scope.Licensing);

                    var user = inParsedConnection.CrmCommunicator.Retrieve(
                        "systemuser",
                        inUserId,
                        new ColumnSet(StringResources.GetString(-1797607387)));

                    return client.UserIsReadOnlyUsers(user.GetAttributeValue<string>(StringResources.GetString(-1797607387)));
                }

                catch (Exception ex)
                {
                    if (logger != null)
                        logger.Information("MS Graph connect failed:" + ex.Message);
                    throw;
                }
            }

            // CRM path: a FetchXML query is built for this user id. Any result other than a fixed
            // text from StringResources, and any exception, means the user is read-only.
            string userId = inUserId.ToString();
            StringBuilder fetchXml = new StringBuilder(string.Empty, 1024);
            fetchXml.Append(StringResources.GetString(-1797616697));
            fetchXml.Append(StringResources.GetString(-1797619353));
            fetchXml.Append(StringResources.GetString(-1797619382));
            fetchXml.Append(StringResources.GetString(-1797616729));
            fetchXml.Append(StringResources.GetString(-1797619439));
            fetchXml.Append(StringResources.GetString(-1797616082));
            fetchXml.Append(StringResources.GetString(-1797616754));
            fetchXml.Append(StringResources.GetString(-1797617616) + userId + StringResources.GetString(-1797605400));
            fetchXml.Append(StringResources.GetString(-1797615927));
            fetchXml.Append(StringResources.GetString(-1797615830));
            fetchXml.Append(StringResources.GetString(-1797616622));
            fetchXml.Append(StringResources.GetString(-1797616640));

            try
            {
                return inParsedConnection.CrmCommunicator.Fetch(fetchXml.ToString()) != StringResources.GetString(-1797617420);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Thin wrappers over LicenseCryptography; each one selects a single encryption variant.
        /// </summary>
        public static string SecureString(string source)
        {
            return LicenseCryptography.EncryptData(source);
        }

        public static string SecureString7DD(string source)
        {
            return LicenseCryptography.EncryptData7DD(source);
        }

        public static string SecureString7DF(string source)
        {
            return LicenseCryptography.EncryptData7DF(source);
        }

        /// <summary>
        /// Builds the license information for the given product
        /// </summary>
        /// <param name="inProduct"></param>
        /// <param name="parentAssembly"></param>
        /// <param name="inParsedConnection"></param>
        /// <returns></returns>
        public static LicenseRequiredInformation CreateLicenseRequiredInformation(
            eProduct inProduct,
            Assembly parentAssembly,
            ManagedConnection inParsedConnection)
        {
            // Overload without an explicit key, so the key is read from the product settings
            // instead.
            return CreateLicenseRequiredInformation(inProduct, parentAssembly, inParsedConnection, null);
        }

        /// <summary>
        /// While the Graph cache is in use, every non-blank warning it reports is appended to the
        /// result's Message after a "NOTE!:" line. UnRegisterCallbacks clears the sink in finally,
        /// so later calls do not write into this result.
        /// </summary>
        private static void RegisterCallbacks(ManagedConnection inMC, LicenseRequiredInformation userSettings)
        {
            try
            {
                if (inMC?.UseMsGraphCache == true)
                {
                    inMC.MsGraphCache.GraphMessageSink = (warningMessage) =>
                    {
                        if (!string.IsNullOrWhiteSpace(warningMessage))
                            userSettings.Message += $"NOTE!:\r\n{warningMessage}";
                    };
                }
            }
            catch
            {
            }
        }
        private static void UnRegisterCallbacks(ManagedConnection inMC)
        {
            try
            {
                if (inMC?.UseMsGraphCache == true)
                {
                    inMC.MsGraphCache.GraphMessageSink = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the full licensing picture for inProduct. Failures in individual steps are
        /// recorded in Message and IsInvalid instead of being thrown, and an exception that escapes
        /// the steps replaces Message with its own text.
        /// </summary>
        public static LicenseRequiredInformation CreateLicenseRequiredInformation(
            eProduct inProduct,
            Assembly parentAssembly,
            ManagedConnection inParsedConnection,
            string licenseKey)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("CreateLicenseRequiredInformation", null);
            }

            LicenseRequiredInformation userSettings = new LicenseRequiredInformation();
            // If the rules loader reports that its default JSON is unavailable, the result's
            // Message is overwritten with the role-assignment notice.
            JSONLicensingRules.OnDefaultJsonUnavailable += delegate
            {
                userSettings.Message = "You have not assigned role-based security to one or more of your users. User assignment has changed, and it is now required. To ensure you are not exceeding your license count restrictions, you need to grant user roles in CRM. Contact Contoso Support for more information.";
            };

            // MergeLicense runs first. The user-count cache and the static fetch-all flag are then
            // switched on for this build and switched off again in finally.
            inParsedConnection.MergeLicense();

            inParsedConnection.EnableUserCountCache = true;
            FetchAll.FetchXML_FetchAllRecords = true;
            try
            {
                RegisterCallbacks(inParsedConnection, userSettings);

                string graphTenantId = null;

                if (inParsedConnection?.UseMsGraphCache != true)
                {
                    try
                    {
                        graphTenantId = inParsedConnection?.InitParameters?.GraphTenantId;
                        if (string.IsNullOrEmpty(graphTenantId) && inParsedConnection != null)
                            graphTenantId = SimpleSettings.GetGraphTenantIdFromCRM(inParsedConnection, 15);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // With the Graph cache, the tenant id is taken from the cache and formatted as
                    // a GUID, so it is never empty and the source is always Azure on this path.
                    Guid mGraphGuid = inParsedConnection.MsGraphCache.GraphTenantId;
                    graphTenantId = mGraphGuid.ToString();
                }

                try
                {
                    string subValue = null;
                    userSettings.SubscriptionNumber = false;
                    // SubscriptionNumber is true only when a subscription number was found; lookup
                    // errors leave it false.
                    int? subInt = SimpleSettings.GetSubscriptionNumberNullable(inParsedConnection, inProduct, 15);
                    subValue = subInt.HasValue ? subInt.Value.ToString() : null;
                    userSettings.SubscriptionNumber = subValue != null;
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(graphTenantId))
                {
                    userSettings.LicenseSource = LicenseRequiredInformation.eLicenseSource.Azure;
                }

                // Records the fully qualified DNS name of the machine running the code, or an
                // empty string when the name cannot be read.
                userSettings.UserDeviceName = GetComputerName();

                if (logger != null)
                    logger.Information("Computer Name = " + userSettings.UserDeviceName);

                userSettings.ApplicationBuildTS = GetApplicationBuildDate(parentAssembly, logger);

                if (logger != null)
                    logger.Information("Assembly build TS = " + userSettings.ApplicationBuildTS);

                SettingsEntity inSettings = null;
                var origProduct = inParsedConnection.Product;

                // The settings helpers read the connection's product, so it is switched to
                // inProduct here and restored later in the try.
                if (inParsedConnection.Product != inProduct)
                    inParsedConnection.Product = inProduct;

                // inSettings receives the entity read here, and GetPerUserLicensingField and
                // GetLicenseKeySettingValue reuse it below.
                userSettings.AllowedDeviceList = GetLicenseSettingValue(inParsedConnection, out inSettings, null);
                userSettings.RequiredPerDeviceLicences = userSettings.AllowedDeviceList.Count;

                if (logger != null)
                    logger.Information("Per-Device Licenses = " + userSettings.RequiredPerDeviceLicences);

                string fldName = GetPerUserLicensingField(inParsedConnection, inSettings);
                userSettings.PerUserLicenseFieldSchemaName = fldName;

                if (logger != null)
                    logger.Information("Licensed By = " + fldName);

                userSettings.CurrentUserHasPerUserAccess = false;
                userSettings.RequiredPerUserLicences = 0;
                userSettings.CrmVersion = inParsedConnection.CrmVersion;

                // Per-user counts only run for a real field name, meaning neither empty nor
                // "none", and never for AttachmentExtractor.
                if (!string.IsNullOrEmpty(fldName) && (fldName.ToLower() != "none") && inParsedConnection.Product != eProduct.AttachmentExtractor) // Never run by TechSupport as AttachmentExtractor
                {
                    userSettings.CurrentUserHasPerUserAccess = CheckUserHasAccessFlagInternal(fldName, inParsedConnection, null);
                    userSettings.RequiredPerUserLicences = GetCrmFullUserCount(fldName, inParsedConnection);
                }

                // hasOnlyReadOnly and users are only filled when no field is set, and users then
                // feeds the per-site count.
                bool hasOnlyReadOnly = false;
                IEnumerable<User> users = new List<User>();

                if (inParsedConnection.Product != eProduct.AttachmentExtractor) // Never run by TechSupport as AttachmentExtractor
                {
                    if (!string.IsNullOrEmpty(fldName))
                    {
                        // With a field name, the per-user read-only count comes from CRM with
                        // filter 2. Without one, the Graph-capable count fills
                        // RequiredNumberOfReadOnlyLicences.
                        userSettings.RequiredNumberOfPerUserReadOnlyLicences = GetReadOnlyLicenseCountPerUser(fldName, inParsedConnection);
                    }

                    try
                    {
                        if (string.IsNullOrEmpty(fldName))
                        {
                            userSettings.RequiredNumberOfReadOnlyLicences = GetReadOnlyLicenseCountPerUser(
                                null,
                                inParsedConnection,
                                out hasOnlyReadOnly,
                                out users);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error text is converted with JSONGraphError's explicit conversion;
                        // its error.message is used when the conversion yields an object,
                        // otherwise the raw message. Text already present in Message, compared
                        // case-insensitively, is not appended a second time.
                        userSettings.IsInvalid = true;
                        JSONGraphError jsonGraphError = null;
                        jsonGraphError = (JSONGraphError)ex.Message;
                        string message = null;
                        if (jsonGraphError != null)
                            message = jsonGraphError.error.message;
                        else
                            message = ex.Message;

                        if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                            userSettings.Message += " " + message;
                    }
                }

                int teamLicenses = 0;

                try
                {
                    // An empty user list is turned into null, so an empty list and no list reach
                    // the per-site call in the same form.
                    if ((users == null) || (users.Count() == 0))
                        users = null;

                    Tuple<int, List<User>> readOnlyLicensedUsers =
                            GetReadOnlyLicenseCountPerSite(
                                    inParsedConnection,
                                    out teamLicenses,
                                    null,
                                    users
                                );

                    // With a Graph user list, per-site licenses are the enabled accounts in it;
                    // otherwise the count computed in Item1 is used.
                    userSettings.RequiredPerSiteLicences = readOnlyLicensedUsers.Item2 == null
                        ? readOnlyLicensedUsers.Item1
                        : readOnlyLicensedUsers.Item2.Where(u => u.AccountEnabled).Count();

                    // A positive Graph team count replaces the read-only count. If there is none
                    // and the read-only count came from Graph, the read-only count is set to 0.
                    if (teamLicenses > 0)
                    {
                        userSettings.RequiredNumberOfReadOnlyLicences = teamLicenses;
                    }
                    else if (hasOnlyReadOnly)
                    {
                        userSettings.RequiredNumberOfReadOnlyLicences = 0;
                    }
                }
                catch (Exception ex)
                {
                    userSettings.IsInvalid = true;
                    JSONGraphError jsonGraphError = null;
                    jsonGraphError = (JSONGraphError)ex.Message;
                    string message = null;
                    if (jsonGraphError != null)
                        message = jsonGraphError.error.message;
                    else
                        message = ex.Message;

                    if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                        userSettings.Message += " " + message;
                }

                // Identity defaults come from the init parameters. When the calls succeed, they
                // are replaced by the first organization record's id and the current
                // organization's unique name.
                userSettings.RequiredLicensedBU = inParsedConnection.InitParameters.OrganisationName;
                userSettings.RequiredOrganizationID = inParsedConnection.InitParameters.OrganizationID.ToString();

                try
                {
                    var query = new QueryExpression("organization")
                    {
                        ColumnSet = new ColumnSet("name")
                    };
                    var retOrganizations = inParsedConnection.CrmCommunicator.RetrieveMultiple(query);

                    userSettings.RequiredOrganizationID =
                        retOrganizations.Entities.FirstOrDefault().Id.ToString() ?? inParsedConnection.InitParameters.OrganizationID.ToString();

                    try
                    {
                        userSettings.RequiredLicensedBU =
                            ((RetrieveCurrentOrganizationResponse)inParsedConnection.CrmCommunicator.Execute(new RetrieveCurrentOrganizationRequest()))
                                .Detail.UniqueName;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }


                userSettings.RequiredLicensedBUFriendlyName = inParsedConnection.InitParameters.OrganisationFriendlyName;

                if (logger != null)
                    logger.Information("Required Licensed BU = " + userSettings.RequiredLicensedBU);

                if (logger != null)
                    logger.Information("Required Organization = " + userSettings.RequiredOrganizationID);

                try
                {
                    // An explicit licenseKey takes priority; otherwise the key comes from
                    // settings. The log only shows "***" when a key exists.
                    if (string.IsNullOrEmpty(licenseKey))
                        userSettings.LicenseKey = GetLicenseKeySettingValue(inParsedConnection, inProduct, inSettings);
                    else
                        userSettings.LicenseKey = licenseKey;
                }
                catch
                {
                }
                if (logger != null)
                    logger.Information("License key = " + (string.IsNullOrEmpty(userSettings.LicenseKey) ? string.Empty : "***"));

                // Product name comes from SettingsEntity.ProductLicenseNames for inProduct.
                userSettings.ProductName = GetProductLicenseName(inProduct);

                userSettings.AllowedADBasedUsers = GetAppModuleApplications();
                userSettings.RequiredADBasedLicences = userSettings.AllowedADBasedUsers.Count;

                // Inside a web request the signed-in identity name is recorded; outside ASP.NET,
                // HttpContext.Current is null and the field is left unset.
                if (System.Web.HttpContext.Current != null)
                    userSettings.ADBasedUserIdentity = System.Web.HttpContext.Current.User.Identity.Name;


                // AutoMerge takes its directory timestamp from its settings record's creation
                // time. Every other product uses the creation date of the folder named in the
                // registry.
                if (inProduct != eProduct.AutoMerge)
                    userSettings.ApplicationDirectoryTS = GetRegistryCreateDate(logger);
                else
                    userSettings.ApplicationDirectoryTS = SimpleSettings.Retrieve(inProduct, inParsedConnection).CreationTime;

                try
                {
                    // Read-only state of the signed-in CRM user, through Graph or FetchXML; errors
                    // mark the result invalid.
                    userSettings.CurrentUserReadOnlyState = IsReadOnlyUser(
                        inParsedConnection.CrmCommunicator.GetCurrentCrmUser().UserId,
                        inParsedConnection);
                }
                catch (Exception ex)
                {
                    userSettings.IsInvalid = true;
                    JSONGraphError jsonGraphError = null;
                    jsonGraphError = (JSONGraphError)ex.Message;
                    string message = null;
                    if (jsonGraphError != null)
                        message = jsonGraphError.error.message;
                    else
                        message = ex.Message;

                    if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                        userSettings.Message += " " + message;
                }

                userSettings.CrmIsOffline = InitParameters.IsCrmOffline;

                if (logger != null)
                    logger.Information("Connection is offline = " + userSettings.CrmIsOffline);

                // Restores the product that was switched before the settings were read.
                if (inParsedConnection.Product != origProduct)
                    inParsedConnection.Product = origProduct;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write("Uncaught Exception:" + ex.Message + Environment.NewLine + ex.StackTrace);
                userSettings.Message = ex.Message;
            }
            finally
            {
                // Always runs: it turns off the per-connection user-count cache and the fetch-all
                // flag and detaches the Graph warning sink.
                inParsedConnection.EnableUserCountCache = false;
                FetchAll.FetchXML_FetchAllRecords = false;
                UnRegisterCallbacks(inParsedConnection);
            }

            return userSettings;
        }

        /// <summary>
        /// Decrypts the key with the 7DF variant and reports whether it contains "per user" in any
        /// casing. A key that fails to decrypt gives null rather than false, so callers get three
        /// possible states.
        /// </summary>
        public static bool? CheckIfLicenseIsPerUser(string licenseKey)
        {
            try
            {
                return (LicenseCryptography.DecryptData7DF(licenseKey)).ToLower().Contains("per user");
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Plugin variant of the builder. The version string arrives encrypted and is decrypted
        /// first, the device list and device name stay empty, and an optional user id and key can
        /// be supplied. Decryption errors escape after finally has reset the flags; errors in other
        /// steps are recorded or swallowed.
        /// </summary>
        public static LicenseRequiredInformation CreateLicenseRequiredInformationForPlugin(
            eProduct inProduct,
            string inVersionNumber,
            ManagedConnection inParsedConnection,
            string inPerUserLicensingField = null,
            string inLicenseKey = null,
            string inUser = null)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inParsedConnection.localDebugger ?? Debugger.UserDebugger.Init("CreateLicenseRequiredInformationForPlugin", null);
            }

            LicenseRequiredInformation userSettings = new LicenseRequiredInformation();
            JSONLicensingRules.OnDefaultJsonUnavailable += delegate
            {
                userSettings.Message = "You have not assigned role-based security to one or more of your users. User assignment has changed, and it is now required. To ensure you are not exceeding your license count restrictions, you need to grant user roles in CRM. Contact Contoso Support for more information.";
            };

            // Same setup as the hosted variant, except that RegisterCallbacks runs before the try.
            inParsedConnection.MergeLicense();
            inParsedConnection.EnableUserCountCache = true;
            FetchAll.FetchXML_FetchAllRecords = true;
            RegisterCallbacks(inParsedConnection, userSettings);

            try
            {
                string graphTenantId = null;

                if (inParsedConnection?.UseMsGraphCache != true)
                {
                    try
                    {
                        graphTenantId = inParsedConnection?.InitParameters?.GraphTenantId;
                        if (string.IsNullOrEmpty(graphTenantId) && inParsedConnection != null)
                            graphTenantId = SimpleSettings.GetGraphTenantIdFromCRM(inParsedConnection, 15);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    Guid mGraphGuid = inParsedConnection.MsGraphCache.GraphTenantId;
                    graphTenantId = mGraphGuid.ToString();
                }

                if (!string.IsNullOrEmpty(graphTenantId))
                {
                    userSettings.LicenseSource = LicenseRequiredInformation.eLicenseSource.Azure;
                }

                try
                {
                    // The version string is decrypted with LicenseCryptography, and a decryption
                    // failure is rethrown, which ends the call.
                    inVersionNumber = LicenseCryptography.DecryptData(inVersionNumber);
                }
                catch (Exception)
                {
                    throw;
                }

                try
                {
                    userSettings.UserDeviceName = string.Empty;

                    try
                    {
                        userSettings.ApplicationBuildTS = GetApplicationBuildDate(inVersionNumber, logger);
                    }
                    catch (Exception ex)
                    {
                        userSettings.Message += ex.Message;
                    }

                    userSettings.AllowedDeviceList = new List<string>();
                    userSettings.RequiredPerDeviceLicences = userSettings.AllowedDeviceList.Count;

                    string fldName = null;
                    // Field choice: null means the field is looked up, reusing the connection's
                    // SettingsCache; empty text means no per-user licensing; any other value is
                    // used as given.
                    if (inPerUserLicensingField == null)
                        fldName = GetPerUserLicensingField(inParsedConnection, inParsedConnection.SettingsCache);
                    else if (inPerUserLicensingField != string.Empty)
                        fldName = inPerUserLicensingField;

                    userSettings.SubscriptionNumber = false;
                    try
                    {
                        userSettings.SubscriptionNumber = SimpleSettings.GetSubscriptionNumberNullable(inParsedConnection, inProduct, 15).HasValue;
                    }
                    catch
                    {
                    }

                    userSettings.CurrentUserHasPerUserAccess = false;
                    userSettings.RequiredPerUserLicences = 0;
                    if (!string.IsNullOrEmpty(fldName))
                    {
                        // "none" skips the access check and the full count, but the per-user
                        // read-only count below still runs with it.
                        if ((fldName.ToLower() != "none"))
                        {
                            // A supplied user id is checked instead of the signed-in user;
                            // non-GUID text falls back to the signed-in user inside the check.
                            if (string.IsNullOrEmpty(inUser))
                                userSettings.CurrentUserHasPerUserAccess = CheckUserHasAccessFlagInternal(fldName, inParsedConnection, null);
                            else
                                userSettings.CurrentUserHasPerUserAccess = CheckUserHasAccessFlagInternal(fldName, inParsedConnection, inUser);

                            userSettings.RequiredPerUserLicences = GetCrmFullUserCount(
                                fldName,
                                inParsedConnection);
                        }
                        userSettings.RequiredNumberOfPerUserReadOnlyLicences =
                            GetReadOnlyLicenseCountPerUser(
                                fldName,
                                inParsedConnection);
                    }

                    bool hasOnlyReadOnly = false;
                    IEnumerable<User> users = new List<User>();

                    // Unlike the hosted variant, the Graph-capable read-only count runs whether or
                    // not a field is set.
                    try
                    {
                        userSettings.RequiredNumberOfReadOnlyLicences =
                            GetReadOnlyLicenseCountPerUser(
                                null,
                                inParsedConnection,
                                out hasOnlyReadOnly,
                                out users);
                    }
                    catch (Exception ex)
                    {
                        userSettings.IsInvalid = true;
                        JSONGraphError jsonGraphError = null;
                        jsonGraphError = (JSONGraphError)ex.Message;
                        string message = null;
                        if (jsonGraphError != null)
                            message = jsonGraphError.error.message;
                        else
                            message = ex.Message;

                        if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                            userSettings.Message += " " + message;
                    }

                    // full receives the Graph team count and follows the same rules as
                    // teamLicenses in the hosted variant.
                    int full = 0;
                    try
                    {
                        if ((users == null) || (users.Count() == 0))
                            users = null;

                        var readOnlyLicensedUsers =
                                GetReadOnlyLicenseCountPerSite(
                                        inParsedConnection,
                                        out full,
                                        null,
                                        users
                                    );

                        userSettings.RequiredPerSiteLicences = readOnlyLicensedUsers.Item2 == null
                            ? readOnlyLicensedUsers.Item1
                            : readOnlyLicensedUsers.Item2.Where(u => u.AccountEnabled).Count();

                        if (full > 0)
                        {
                            userSettings.RequiredNumberOfReadOnlyLicences = full;
                        }
                        else if (hasOnlyReadOnly)
                        {
                            userSettings.RequiredNumberOfReadOnlyLicences = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        userSettings.IsInvalid = true;
                        JSONGraphError jsonGraphError = null;
                        jsonGraphError = (JSONGraphError)ex.Message;
                        string message = null;
                        if (jsonGraphError != null)
                            message = jsonGraphError.error.message;
                        else
                            message = ex.Message;

                        if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                            userSettings.Message += " " + message;
                    }

                    userSettings.RequiredLicensedBU = inParsedConnection.InitParameters.OrganisationName;
                    userSettings.RequiredOrganizationID = inParsedConnection.InitParameters.OrganizationID.ToString();

                    userSettings.RequiredLicensedBUFriendlyName = inParsedConnection.InitParameters.OrganisationFriendlyName;

                    try
                    {
                        var query = new QueryExpression("organization")
                        {
                            ColumnSet = new ColumnSet("name")
                        };
                        var retOrganizations = inParsedConnection.CrmCommunicator.RetrieveMultiple(query);

                        userSettings.RequiredOrganizationID =
                            retOrganizations.Entities.FirstOrDefault().Id.ToString() ?? inParsedConnection.InitParameters.OrganizationID.ToString();

                        try
                        {
                            userSettings.RequiredLicensedBU =
                                ((RetrieveCurrentOrganizationResponse)inParsedConnection.CrmCommunicator.Execute(new RetrieveCurrentOrganizationRequest()))
                                    .Detail.UniqueName;
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }

                    // Only null makes the key be read from settings; an empty string is kept as
                    // the key. IsPerUserLicense is null when the key cannot be decrypted.
                    if (inLicenseKey == null)
                        userSettings.LicenseKey = GetLicenseKeySettingValue(
                            inParsedConnection,
                            inProduct,
                            null);
                    else
                        userSettings.LicenseKey = inLicenseKey;

                    userSettings.IsPerUserLicense = CheckIfLicenseIsPerUser(userSettings.LicenseKey);

                    userSettings.ProductName = GetProductLicenseName(inProduct);

                    userSettings.AllowedADBasedUsers = new List<string>();
                    userSettings.RequiredADBasedLicences = userSettings.AllowedADBasedUsers.Count;

                    // Plugins take the directory timestamp from the product's server settings
                    // entity rather than from the registry.
                    userSettings.ApplicationDirectoryTS = SettingsEntity.RetrieveSettingsEntityTimeStamp(
                        inProduct,
                        eProductType.server,
                        inParsedConnection);

                    userSettings.CrmVersion = inParsedConnection.CrmVersion;

                    try
                    {
                        userSettings.CurrentUserReadOnlyState = IsReadOnlyUser(
                            inParsedConnection.CrmCommunicator.GetCurrentCrmUser().UserId,
                            inParsedConnection);
                    }
                    catch (Exception ex)
                    {
                        userSettings.IsInvalid = true;
                        JSONGraphError jsonGraphError = null;
                        jsonGraphError = (JSONGraphError)ex.Message;
                        string message = null;
                        if (jsonGraphError != null)
                            message = jsonGraphError.error.message;
                        else
                            message = ex.Message;

                        if ((userSettings.Message ?? string.Empty).IndexOf(message, StringComparison.OrdinalIgnoreCase) < 0)
                            userSettings.Message += " " + message;
                    }

                    userSettings.CrmIsOffline = InitParameters.IsCrmOffline;

                }
                catch
                {
                }

                if ((userSettings.Message ?? string.Empty).StartsWith(" "))
                    userSettings.Message = userSettings.Message.Substring(2);
            }
            finally
            {
                FetchAll.FetchXML_FetchAllRecords = false;
                inParsedConnection.EnableUserCountCache = false;
                UnRegisterCallbacks(inParsedConnection);
            }

            return userSettings;
        }

        /// <summary>
        /// Use as a fallback
        /// </summary>
        /// <param name="debug"></param>
        /// <returns></returns>
        public static Dictionary<Guid, string> AppModulePrivilegesPlugin(IDebugger debug)
        {
            if (debug != null)
                debug.Information("Analyzing application module roles for suitability");

            // The fixed legacyAppModulePrivileges dictionary is returned from both the try and the
            // catch, and the registry path only appears in the log. The returned object is the
            // shared static instance, so callers must not modify it.
            var dicAppModulePrivileges = new Dictionary<Guid, string>();
            try
            {
                if (debug != null)
                    debug.Information("Looking in registry" + 
                        DPRegistryController.ApplicationRegistryRoot + @"\" + 
                        AppModuleRegistryPath);
                dicAppModulePrivileges = legacyAppModulePrivileges;
            }
            catch (Exception ex)
            {
                if (debug != null)
                    debug.Error("Exception trying to detect legacy settings from registry", ex);
                dicAppModulePrivileges = legacyAppModulePrivileges;
            }

            if (debug != null)
                debug.Information(
                "Returning " + string.Join(
                    StringResources.GetString(-1797613665),
                    dicAppModulePrivileges?.Keys.Select(cc => cc.ToString()).ToArray() ?? new string[] { string.Empty }));

            return dicAppModulePrivileges;
        }

        /// <summary>
        /// Convenience overload that discards where the rules came from.
        /// </summary>
        public static List<Guid> GetAppendAppModuleRoles(
            ManagedConnection inCrmConnection,
            Dictionary<Guid, string> outRelevantRoles = null,
            Dictionary<Guid, string> outNotRelevantRoles = null)
        {
            JSONLicensingRules.eSource eSourceLatest;

            return GetAppendAppModuleRoles(
                inCrmConnection,
                out eSourceLatest,
                outRelevantRoles,
                outNotRelevantRoles
            );
        }

        /// <summary>
        /// Returns the role ids treated as app-module roles for counting, and can fill dictionaries
        /// of relevant and non-relevant roles on the way. Returns null when the non-exclusive path
        /// finds no candidates or anything throws. outJsonSource stays Static unless exclusive
        /// counting takes it from the rules.
        /// </summary>
        public static List<Guid> GetAppendAppModuleRoles(
            ManagedConnection inCrmConnection,
            out JSONLicensingRules.eSource outJsonSource,
            Dictionary<Guid, string> outRelevantRoles = null,
            Dictionary<Guid, string> outNotRelevantRoles = null)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inCrmConnection.localDebugger ?? Debugger.UserDebugger.Init("GetAppendAppModuleRoles", null);
            }

            outJsonSource = JSONLicensingRules.eSource.Static;

            var dicAppModulePrivileges = AppModulePrivilegesPlugin(logger);

            try
            {
                if (logger != null)
                    logger.Information(StringResources.GetString(-1797614490));

                // Rules are loaded per organisation name; a null connection or missing init
                // parameters give a null name here.
                JSONLicensingRules jjson = JSONLicensingRules.Rules(inCrmConnection?.InitParameters?.OrganisationName);

                string queryFilter = null;
                string attrUsers = StringResources.GetString(-1797614522);
                string attrRoles = StringResources.GetString(-1797614535);
                string filterSelect = string.Empty;

                // Exclusive counting takes the privilege filter from the rules and drops the user
                // and role attributes; otherwise roles are filtered by a fixed name pattern.
                if (inCrmConnection.CrmExclusiveUserCounting)
                {
                    queryFilter = jjson.PrivilegeFilter;
                    outJsonSource = jjson.Source;

                    attrUsers = null;
                    attrRoles = null;
                    filterSelect = StringResources.GetString(-1797614563);
                }
                else
                {
                    queryFilter = @"<filter type='and'>
                                                          <condition attribute='name' operator='like' value='ALVORIA%Admin%Role'/>
                                                        </filter>";
                }

                // The query is joined from StringResources fragments and the values chosen above,
                // and null parts concatenate as empty text.
                string fetchAllInOneUsers =
                    StringResources.GetString(-1797615069) + attrUsers +
                    StringResources.GetString(-1797615075) + attrRoles +
                    StringResources.GetString(-1797614903) + filterSelect +
                    StringResources.GetString(-1797614971) + queryFilter +
                    StringResources.GetString(-1797614782);

                if (logger != null)
                    logger.Information("Running product management, licensing code (new method, no legacy support)");

                string fetchResult = inCrmConnection.CrmCommunicator.Fetch(fetchAllInOneUsers);

                if (logger != null)
                    logger.Information(StringResources.GetString(-1797614626) + fetchAllInOneUsers);

                var parsedXML = XDocument.Parse(fetchResult);

                if (inCrmConnection.CrmExclusiveUserCounting)
                {
                    // Roles that pass the privilege filter form the allowed set.
                    var onlyAllowedRoles =
                            parsedXML.Element("resultset").Elements("entity").Select(cc => Guid.Parse(cc.Element("").Value)).ToList();

                    if (logger != null)
                        logger.Information("onlyAllowedRoles = " + onlyAllowedRoles.Count);

                    if (logger != null)
                        logger.Information("onlyAllowedRoles string = " + string.Join("#", onlyAllowedRoles.Select(cc => cc.ToString())));

                    if (outRelevantRoles != null)
                    {
                        // Each allowed role is recorded with its name when the caller asked for
                        // relevant roles.
                        foreach (var kvp in parsedXML.Element("resultset").Elements("entity").Select(cc => new KeyValuePair<Guid, string>(Guid.Parse(cc.Element("").Value), cc.Element("name").Value)))
                        {
                            outRelevantRoles.Add(kvp.Key, kvp.Value);

                            if (logger != null)
                                logger.Information("\t\t\toutRelevantRoles=" + kvp.Key
                                                                + " Role Name=" + kvp.Value);
                        }
                    }

                    // A second query with the rules' RoleFilter gives the roles users actually
                    // hold.
                    string roleFilter = jjson.RoleFilter;
                    string queryAggregate =
                        StringResources.GetString(-1797615511) + filterSelect +
                        StringResources.GetString(-1797614971) + roleFilter +
                        StringResources.GetString(-1797614782);

                    parsedXML = XDocument.Parse(inCrmConnection.CrmCommunicator.Fetch(queryAggregate));

                    var grantedRoles =
                                parsedXML.Element("resultset")
                                .Elements("entity")
                                .Select(cc => Guid.Parse(cc.Element("").Value)).ToList();

                    if (logger != null)
                    {
                        logger.Information("grantedRoles = " + grantedRoles.Count);
                        logger.Information("grantedRoles string= " + string.Join("#", grantedRoles.Select(cc => cc.ToString())));
                    }

                    // Held roles that are not in the allowed set are the ones to append, so
                    // granted {A, B, C} minus allowed {A} leaves {B, C}.
                    var ourAppendAppModuleRoles = grantedRoles.Except(onlyAllowedRoles).ToList();

                    if (logger != null)
                        logger.Information(StringResources.GetString(-1797615472) + ourAppendAppModuleRoles.Count);

                    if (logger != null)
                        logger.Information(StringResources.GetString(-1797615480) + string.Join("#", ourAppendAppModuleRoles.Select(cc => cc.ToString())));

                    // Whitelisted GUIDs from the rules are added with Union, so a whitelisted role
                    // that is already present is not repeated.
                    if ((jjson.WhitelistRoles?.ByGuid?.Count ?? 0) > 0)
                    {
                        ourAppendAppModuleRoles = new List<Guid>(ourAppendAppModuleRoles.Union(jjson.WhitelistRoles.ByGuid.Select(c => new Guid(c))));
                    }

                    if (logger != null)
                        logger.Information(
                        "\t\t\tourAppendAppModuleRoles = " + ourAppendAppModuleRoles.Count
                        );

                    if (logger != null)
                        logger.Information(
                        "\t\t\tourAppendAppModuleRoles string =" + string.Join("#", ourAppendAppModuleRoles.Select(cc => cc.ToString()))
                        );

                    // Non-relevant roles are the appended roles as listed in the second result,
                    // keyed by id with their names.
                    if (outNotRelevantRoles != null)
                    {
                        foreach (var kvp in
                            parsedXML.Element("resultset").
                            Elements("entity").
                            Where(a => ourAppendAppModuleRoles.Contains(Guid.Parse(a.Element(StringResources.GetString(-1797607414)).Value))).
                            Select(c => new KeyValuePair<Guid, string>(Guid.Parse(c.Element("").Value), c.Element("name").Value)))
                        {
                            outNotRelevantRoles.Add(kvp.Key, kvp.Value);
                            if (logger != null)
                                logger.Information(
                                    "\t\toutNotRelevantRoles=" + kvp.Key
                                    + " Role Name=" + kvp.Value
                                    );
                        }

                        // When allowed roles exist, two queries built from the rules'
                        // AllowedPrivileges are compared. Pairs present in the first but not the
                        // second are also non-relevant, unless they are already recorded, already
                        // held or listed as relevant.
                        if ((onlyAllowedRoles?.Count ?? 0) > 0)
                        {
                            string ppRelevantRolesHack =
                                StringResources.GetString(-1797615118) +
                                string.Join(string.Empty, jjson.AllowedPrivileges.Select(cc => $"<value>{cc}</value>").ToArray()) +
                                StringResources.GetString(-1797611820);

                            string ppNonRelevantRolesHack =
                                StringResources.GetString(-1797611705) +
                                string.Join(string.Empty, jjson.AllowedPrivileges.Select(cc => $"<value>{cc}</value>").ToArray()) +
                                StringResources.GetString(-1797611820);

                            Dictionary<Guid, string> relevantRolesHack = XDocument.Parse(inCrmConnection.CrmCommunicator.Fetch(ppRelevantRolesHack))
                                .Element("resultset")
                                .Elements("entity")
                                .Select(c => new KeyValuePair<Guid, string>(Guid.Parse(c.Element("").Value), c.Element("name").Value))
                                .ToDictionary(kv => kv.Key, kv => kv.Value);

                            Dictionary<Guid, string> nonRelevantRolesHack = XDocument.Parse(inCrmConnection.CrmCommunicator.Fetch(ppNonRelevantRolesHack))
                                .Element("resultset")
                                .Elements("entity")
                                .Select(c => new KeyValuePair<Guid, string>(Guid.Parse(c.Element("").Value), c.Element("name").Value))
                                .ToDictionary(kv => kv.Key, kv => kv.Value);

                            foreach (var kvp in relevantRolesHack.Except(nonRelevantRolesHack))
                            {
                                if (!outNotRelevantRoles.ContainsKey(kvp.Key) && !grantedRoles.Contains(kvp.Key) && (outRelevantRoles == null || !outRelevantRoles.ContainsKey(kvp.Key)))
                                {
                                    outNotRelevantRoles.Add(kvp.Key, kvp.Value);
                                    if (logger != null)
                                        logger.Information(
                                            StringResources.GetString(-1797612481) + kvp.Key
                                            + " Role Name=" + kvp.Value
                                            );
                                }
                            }
                        }
                    }

                    return ourAppendAppModuleRoles;
                }

                // Non-exclusive path: roles whose count value is at most the number of legacy
                // roles, five here, are the candidates.
                if (logger != null)
                    logger.Information(StringResources.GetString(-1797612527) + dicAppModulePrivileges.Count + StringResources.GetString(-1797612290));

                List<Guid> relevantRoleIds = parsedXML.Element("resultset").Elements("entity")
                    .Where(cc => int.Parse(cc.Element(StringResources.GetString(-1797603752)).Value) <= dicAppModulePrivileges.Count)
                    .Select(cc => Guid.Parse(cc.Element(StringResources.GetString(-1797607414)).Value))
                    .ToList();

                if (logger != null)
                    logger.Information(
                        StringResources.GetString(-1797612311) + relevantRoleIds.Count +
                        StringResources.GetString(-1797612349) +
                        string.Join(StringResources.GetString(-1797613665), relevantRoleIds.Select(cc => cc.ToString())));

                // Candidate roles are joined to their linked records through a privilege link that
                // requires a value of at least 2 and a name not matching a pattern from
                // StringResources.
                if (relevantRoleIds.Count > 0)
                {
                    var query = new QueryExpression(StringResources.GetString(-1797612339));
                    query.ColumnSet = new ColumnSet(StringResources.GetString(-1797607414), "name");

                    var roleLink = new LinkEntity(
                        StringResources.GetString(-1797612339),
                        StringResources.GetString(-1797612360),
                        StringResources.GetString(-1797607414),
                        StringResources.GetString(-1797607414),
                        JoinOperator.Inner);
                    roleLink.EntityAlias = StringResources.GetString(-1797612371);
                    roleLink.Columns = new ColumnSet(StringResources.GetString(-1797612388));
                    query.LinkEntities.Add(roleLink);

                    query.Criteria.AddCondition(StringResources.GetString(-1797607414), ConditionOperator.In, relevantRoleIds.Select(cc => (object)cc).ToArray());

                    var privilegeLink = new LinkEntity(
                        StringResources.GetString(-1797612360),
                        StringResources.GetString(-1797612174),
                        StringResources.GetString(-1797612388),
                        StringResources.GetString(-1797612388),
                        JoinOperator.Inner);
                    privilegeLink.EntityAlias = StringResources.GetString(-1797612190);
                    privilegeLink.Columns = new ColumnSet(StringResources.GetString(-1797612388));
                    privilegeLink.LinkCriteria.AddCondition(StringResources.GetString(-1797612178), ConditionOperator.GreaterEqual, 2);
                    privilegeLink.LinkCriteria.AddCondition("name", ConditionOperator.NotLike, StringResources.GetString(-1797612196));
                    roleLink.LinkEntities.Add(privilegeLink);

                    if (logger != null)
                        logger.Information(StringResources.GetString(-1797612238));

                    EntityCollection ecRoles = inCrmConnection.CrmCommunicator.RetrieveMultiple(query);

                    if (logger != null)
                        logger.Information(
                            StringResources.GetString(-1797612265) +
                            string.Join(StringResources.GetString(-1797613665), ecRoles.Entities.Select(cc => cc.GetAttributeValue<string>("name")).Distinct().ToArray()) +
                            StringResources.GetString(-1797612274));

                    // Grouped per role, a role is kept only when every linked id is a key of the
                    // legacy dictionary. Linked ids {A, B} that are both keys keep the role, while
                    // {A, X} drops it.
                    IEnumerable<Guid> rolesWithOnlyRelevantRoles = ecRoles.Entities
                        .GroupBy(
                            cc => cc.GetAttributeValue<Guid>(StringResources.GetString(-1797607414)),
                            (key, entities) => new KeyValuePair<Guid, List<Guid>>(
                                key,
                                entities.Select(e => (Guid)e.GetAttributeValue<AliasedValue>(StringResources.GetString(-1797612371) + "." + StringResources.GetString(-1797612388)).Value).ToList()))
                        .Where(kvp => kvp.Value.Except(dicAppModulePrivileges.Keys).Count() == 0)
                        .Select(kvp => kvp.Key);

                    if (logger != null)
                        logger.Information(
                            StringResources.GetString(-1797612082) + relevantRoleIds.Count +
                            StringResources.GetString(-1797612138) +
                            string.Join(StringResources.GetString(-1797613665), relevantRoleIds.Select(cc => cc.ToString())));

                    // Materialized here; with no candidates the query is skipped and the method
                    // falls through to null.
                    return rolesWithOnlyRelevantRoles.ToList();
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Error(StringResources.GetString(-1797612159), ex);
            }
            return null;
        }

        /// <summary>
        /// Legacy analysis that builds, per role id, a tuple of an element value, its count, a
        /// message and a flag. The flag is true for roles over the legacy count and for roles with
        /// non-legacy links, and false for roles whose links are all legacy keys. Returns null on
        /// any error.
        /// </summary>
        [Obsolete("Function is only required for legacy license view")]
        public static Dictionary<Guid, Tuple<string, int, string, bool>> AnalyzeAppendAppModuleRoles(ManagedConnection inCrmConnection)
        {
            IDebugger logger = null;
            if (Debugger.DebuggingIsActive)
            {
                logger = inCrmConnection.localDebugger ?? Debugger.UserDebugger.Init("GetAppendAppModuleRoles", null);
            }

            try
            {
                var dicAppModulePrivileges = AppModulePrivilegesPlugin(logger);
                var dicFetchDump = new Dictionary<Guid, Tuple<string, int, string, bool>>();

                if (logger != null)
                    logger.Information(StringResources.GetString(-1797614490));

                string fetchRoles = StringResources.GetString(-1797612966);

                if (logger != null)
                    logger.Information("Running product management, licensing code (new method, no legacy support)");

                string fetchResult = inCrmConnection.CrmCommunicator.Fetch(fetchRoles);

                if (logger != null)
                    logger.Information(StringResources.GetString(-1797612527) + dicAppModulePrivileges.Count + StringResources.GetString(-1797612290));

                var parsedXML = XDocument.Parse(fetchResult);

                List<Guid> relevantRoleIds = parsedXML.Element("resultset").Elements("entity")
                    .Where(cc => int.Parse(cc.Element(StringResources.GetString(-1797603752)).Value) <= dicAppModulePrivileges.Count)
                    .Select(cc => Guid.Parse(cc.Element(StringResources.GetString(-1797607414)).Value))
                    .ToList();

                if (logger != null)
                    logger.Information(
                        StringResources.GetString(-1797612311) + relevantRoleIds.Count +
                        StringResources.GetString(-1797612349) +
                        string.Join(StringResources.GetString(-1797613665), relevantRoleIds.Select(cc => cc.ToString())));

                // Roles above the legacy count are recorded first with true and a message carrying
                // that count; the first entry for an id wins.
                foreach (XElement element in parsedXML.Element("resultset").Elements("entity")
                    .Where(cc => int.Parse(cc.Element(StringResources.GetString(-1797603752)).Value) > dicAppModulePrivileges.Count))
                {
                    Guid roleId = new Guid(element.Element(StringResources.GetString(-1797607414)).Value);
                    if (!dicFetchDump.ContainsKey(roleId))
                    {
                        dicFetchDump.Add(roleId, new Tuple<string, int, string, bool>(
                            element.Element(StringResources.GetString(-1797612746)).Value,
                            int.Parse(element.Element(StringResources.GetString(-1797603752)).Value),
                            StringResources.GetString(-1797612767) + dicAppModulePrivileges.Count,
                            true));
                    }
                }

                // Same grouping as GetAppendAppModuleRoles but without the privilege link, so
                // every linked record of a role is considered.
                if (relevantRoleIds.Count > 0)
                {
                    var query = new QueryExpression(StringResources.GetString(-1797612339));
                    query.ColumnSet = new ColumnSet(StringResources.GetString(-1797607414), "name");

                    var roleLink = new LinkEntity(
                        StringResources.GetString(-1797612339),
                        StringResources.GetString(-1797612360),
                        StringResources.GetString(-1797607414),
                        StringResources.GetString(-1797607414),
                        JoinOperator.Inner);
                    roleLink.EntityAlias = StringResources.GetString(-1797612371);
                    roleLink.Columns = new ColumnSet(StringResources.GetString(-1797612388));
                    query.LinkEntities.Add(roleLink);

                    query.Criteria.AddCondition(StringResources.GetString(-1797607414), ConditionOperator.In, relevantRoleIds.Select(cc => (object)cc).ToArray());

                    if (logger != null)
                        logger.Information(StringResources.GetString(-1797612238));

                    EntityCollection ecRoles = inCrmConnection.CrmCommunicator.RetrieveMultiple(query);

                    if (logger != null)
                        logger.Information(
                            StringResources.GetString(-1797612265) +
                            string.Join(StringResources.GetString(-1797613665), ecRoles.Entities.Select(cc => cc.GetAttributeValue<string>("name")).Distinct().ToArray()) +
                            StringResources.GetString(-1797612274));

                    IEnumerable<Guid> rolesWithOnlyRelevantRoles = ecRoles.Entities
                        .GroupBy(
                            cc => cc.GetAttributeValue<Guid>(StringResources.GetString(-1797607414)),
                            (key, entities) => new KeyValuePair<Guid, List<Guid>>(
                                key,
                                entities.Select(e => (Guid)e.GetAttributeValue<AliasedValue>(StringResources.GetString(-1797612371) + "." + StringResources.GetString(-1797612388)).Value).ToList()))
                        .Where(kvp => kvp.Value.Except(dicAppModulePrivileges.Keys).Count() == 0)
                        .Select(kvp => kvp.Key);

                    if (logger != null)
                        logger.Information(
                            StringResources.GetString(-1797612082) + relevantRoleIds.Count +
                            StringResources.GetString(-1797612138) +
                            string.Join(StringResources.GetString(-1797613665), relevantRoleIds.Select(cc => cc.ToString())));

                    // Each candidate is flagged false when all its links are legacy keys and true
                    // otherwise; existing entries are never replaced.
                    foreach (XElement element in parsedXML.Element("resultset").Elements("entity")
                        .Where(cc => relevantRoleIds.Contains(Guid.Parse(cc.Element(StringResources.GetString(-1797607414)).Value))))
                    {
                        Guid roleId = new Guid(element.Element(StringResources.GetString(-1797607414)).Value);
                        if (rolesWithOnlyRelevantRoles.Contains(Guid.Parse(element.Element(StringResources.GetString(-1797607414)).Value)))
                        {
                            if (!dicFetchDump.ContainsKey(roleId))
                            {
                                dicFetchDump.Add(roleId, new Tuple<string, int, string, bool>(
                                    element.Element(StringResources.GetString(-1797612746)).Value,
                                    int.Parse(element.Element(StringResources.GetString(-1797603752)).Value),
                                    StringResources.GetString(-1797612552),
                                    false));
                            }
                        }
                        else if (!dicFetchDump.ContainsKey(roleId))
                        {
                            dicFetchDump.Add(roleId, new Tuple<string, int, string, bool>(
                                element.Element(StringResources.GetString(-1797612746)).Value,
                                int.Parse(element.Element(StringResources.GetString(-1797603752)).Value),
                                StringResources.GetString(-1797612582),
                                true));
                        }
                    }
                }

                return dicFetchDump;
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Error(StringResources.GetString(-1797612159), ex);
            }

            return null;
        }

    }
}

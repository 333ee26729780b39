/*
 * Produces licensing reports for a CRM organisation as HTML or CSV text in a StringBuilder.
 * CreateUserRoleMap is the entry point. It loads the client-wide and product-specific settings
 * through GetSettings2, then copies the organisation's licensing rules into the SKU licence model.
 * Without exclusive user counting it hands off to CreateUserRoleMapLegacy. Otherwise it groups
 * users, taken from Microsoft Graph or from CRM through GetCrmFullUserCountInternal, into
 * LicenseGroup and RoleGroup lists, which LicenseSourceInfoHtmlPage or LicenseReportBuilder
 * render. The static FetchAll.FetchXML_FetchAllRecords flag is shared state: it is raised for the
 * whole grouping step and lowered in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Storage.CrmDataProvider.WebService;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider;
using System.Xml.Linq;
using Storage.MSGraphAPI;
using Microsoft.Xrm.Sdk;

namespace Storage.CrmDataProvider.Licensing
{
    public partial class LicenseSourceInfo
    {
        public LicenseSourceInfo() 
        {
        }
        private static Object obj = new Object();

        /// <summary>
        /// Returns the settings as a map whose keys are lower-cased and looked up ignoring case,
        /// so the callers' mixed-case names find them. If a key occurs more than
        /// once, the first value is kept unless a later value is "true" (in any case), which then
        /// replaces it. So a setting that is "true" on any matching record wins over "false".
        /// </summary>
        public static Dictionary<string, string> GetSettings2(bool isGlobalFetch, ManagedConnection mc)
        {
            // The FetchXML text is assembled from resource fragments in a fixed order, so
            // fragments must not be reordered. The isGlobalFetch flag picks one of two
            // three-fragment blocks, and only the product fetch adds a condition on mc.Product.
            var fetchbase = new StringBuilder();
            fetchbase.Append(StringResources.GetString(-1797613326));
            fetchbase.Append(StringResources.GetString(-1797613394));
            fetchbase.Append(StringResources.GetString(-1797613196));
            fetchbase.Append(StringResources.GetString(-1797613243));
            fetchbase.Append(StringResources.GetString(-1797613271));
            fetchbase.Append(StringResources.GetString(-1797613071));
            fetchbase.Append(StringResources.GetString(-1797613109));
            fetchbase.Append(StringResources.GetString(-1797613181));
            fetchbase.Append(StringResources.GetString(-1797593479));
            if (isGlobalFetch)
            {
                fetchbase.Append(StringResources.GetString(-1797593549));
                fetchbase.Append(StringResources.GetString(-1797593596));
                fetchbase.Append(StringResources.GetString(-1797593365));
            }
            else
            {
                fetchbase.Append(StringResources.GetString(-1797593596));
                fetchbase.Append(StringResources.GetString(-1797593399));
                fetchbase.Append(StringResources.GetString(-1797593453));
            }

            fetchbase.Append(StringResources.GetString(-1797593224));
            fetchbase.Append(StringResources.GetString(-1797593233));
            fetchbase.Append(StringResources.GetString(-1797606173));
            fetchbase.Append(StringResources.GetString(-1797593300));
            fetchbase.Append(StringResources.GetString(-1797613181));
            fetchbase.Append(StringResources.GetString(-1797593213));
            if (!isGlobalFetch)
            {
                // The product value sits between two fragments, so the product fetch returns only
                // records that match the connection's product.
                fetchbase.Append(StringResources.GetString(-1797594036) + mc.Product.ToString() + StringResources.GetString(-1797616093));
            }
            fetchbase.Append(StringResources.GetString(-1797606173));
            fetchbase.Append(StringResources.GetString(-1797618807));
            fetchbase.Append(StringResources.GetString(-1797594104));
            fetchbase.Append(StringResources.GetString(-1797593864));

            // mc is effectively required: when it is null, ec stays null and the loop below cannot
            // read ec.Entities.
            var ec = mc?.CrmCommunicator.RetrieveMultiple(new FetchExpression(fetchbase.ToString()));
            // Keys are lower-cased on insert and also compared ignoring case, so a lookup such as
            // "SSO-TenantId" finds the stored key "sso-tenantid".
            var setting = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ec.Entities)
            {
                var key = e["dorsavio_settingkey"].ToString().ToLower();
                var value = e["dorsavio_settingvalue"].ToString();

                if (!setting.ContainsKey(key))
                {
                    setting.Add(key, value);
                }
                else
                {
                    // Example: records ("Flag","false") then ("flag","TRUE") give key "flag" the
                    // value "false" first; the second record replaces it with "TRUE" because
                    // "TRUE".ToLower() is "true". In the opposite order the later "false" is
                    // ignored.
                    if (value.ToLower() == "true")
                    {
                        setting[key] = value;
                    }
                }
            }
            return setting;
        }

        /// <summary>
        /// Wraps the connection in a ConnectionHolder so the holder's two FetchEntities overloads
        /// can be passed as delegates. The shared counting routine then queries CRM through this
        /// connection.
        /// </summary>
        public static List<Entity> GetCrmFullUserCountInternal(ManagedConnection inParsedConnection, int inAccessModeFilter = 0, string inPerUserFieldName = null)
        {
            var connectionHolder = new ConnectionHolder();
            connectionHolder.Connection = inParsedConnection;

            // EntityComparer.Default is passed as the comparer for the counted entities. The
            // access-mode filter and per-user field name pass straight through, and only Item1 of
            // the returned tuple (the entity list) is kept.
            return LicenseHelperDotNet.GetCrmFullUserCountInternal<Entity>(connectionHolder.Connection, new Func<string, List<Entity>>(connectionHolder.FetchEntities), new Func<string, string, string, Dictionary<Entity, List<string>>>(connectionHolder.FetchEntities), EntityComparer.Default, inAccessModeFilter, inPerUserFieldName, true).Item1;
        }

        /// <summary>
        /// Returns an empty builder for a null connection and an empty one for CSV without
        /// exclusive counting. Without exclusive counting it returns the legacy HTML; with it,
        /// either the LicenseReportBuilder CSV or the LicenseSourceInfoHtmlPage HTML. Exceptions
        /// from the CSV builder are rethrown wrapped, while failures while loading licensing rules
        /// are discarded.
        /// </summary>
        public static StringBuilder CreateUserRoleMap(ManagedConnection inManagedConnection, bool contentOnly = false, bool getCSV = false, string CSVSeparator = ";", Action<string> _debug = null)
        {
            if (_debug != null)
            {
                _debug("Getting user role map!");
            }

            if (inManagedConnection == null)
            {
                return new StringBuilder();
            }

            if (_debug != null)
            {
                _debug("Getting client and product settings!");
            }

            // we retrieve the client as well as product setting
            Dictionary<string, string> settings = null;
            // The null return above makes this test always pass, so settings is never null where
            // settings.ContainsKey is used further down.
            if (inManagedConnection != null)
            {
                settings = GetSettings2(true, inManagedConnection);
            }

            // These are the product-specific settings: the non-global fetch adds the connection's
            // product condition.
            var settings2 = GetSettings2(false, inManagedConnection);

            // index numbers the labels within each rule list, so only entries that parse as a GUID
            // use up a number. Example: ["abc", g1, g2] gives g1 the label Symbol+"1" and g2
            // Symbol+"2", and "abc" is skipped.
            int index = 1;
            try
            {
                if (_debug != null)
                {
                    _debug("Getting distinct SKU-GUID List from Licensing Rule!");
                }

                // Rules are looked up by organisation name. A null InitParameters passes null as
                // that name.
                var licenseRule = JSONLicensingRules.Rules(inManagedConnection.InitParameters?.OrganisationName);

                index = 1;
                foreach (var team in licenseRule.TeamMemberSKUs)
                {
                    // Each entry has its own try, so an exception on one SKU is discarded and the
                    // remaining SKUs are still registered.
                    try
                    {
                        if (Guid.TryParse(team, out Guid z))
                        {
                            // The target model is the connection's SKULicenseModelInfo when
                            // present, otherwise the shared SKULicenseModel.DefaultModel. The same
                            // choice is repeated for every registration below.
                            SKULicenseModelModification.AddTeamMemberSKUInfoToDefault(team, $"{eAdditionalSKUDescription.Symbol}{index}", inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            index++;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                index = 1;
                foreach (var assignment in licenseRule.SingleAssignmentIgnoreSKUs)
                {
                    try
                    {
                        if (Guid.TryParse(assignment, out Guid z))
                        {
                            SKULicenseModelModification.AddSingleAssignmentIgnoreSKULicensesToDefault(assignment, $"{eAdditionalSKUDescription.Symbol}{index}", inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            index++;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                index = 1;
                // A null KnownCommonSKULicenses list is treated as empty here.
                foreach (var common in licenseRule.KnownCommonSKULicenses ?? new List<string>())
                {
                    try
                    {
                        if (Guid.TryParse(common, out Guid z))
                        {
                            SKULicenseModelModification.AddKnownCommonSKULicensesToDefault(common, $"{eAdditionalSKUDescription.Symbol}{index}", inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                            index++;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // These non-list rules go into the same model without GUID parsing. An exception
                // in any of them skips the registrations that follow it, because they share the
                // outer try.
                SKULicenseModelModification.AddCRMSkuNameFilterToDefault(licenseRule.CRMSkuNameFilter, inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);
                SKULicenseModelModification.AddKnownCRMSKUsToDefault(licenseRule.KnownCRMSKUs, inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);

                SKULicenseModelModification.AddAccumulativePowAppPerAppSKUs(licenseRule.AccumulativePowAppPerAppSKUs, inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);

                SKULicenseModelModification.AddCountPapalUserAsTeamMemberSetting(licenseRule.CountPapalUserAsTeamMember, inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel);

            }
            catch (Exception ex)
            {
            }

            // The legacy report is produced when exclusive user counting is off.
            if (!inManagedConnection.CrmExclusiveUserCounting)
            {
                if (_debug != null)
                {
                    _debug("CrmExclusiveUserCounting disabled: " + inManagedConnection.CrmExclusiveUserCounting.ToString());
                }

                if (getCSV)
                {
                    // we don't have a csv predefinition at the moment
                    return new StringBuilder();
                }

                if (_debug != null)
                {
                    _debug("Trying to map source info legacy!");
                }

                // The already-loaded settings are passed on so the legacy path does not fetch them
                // again, and only the report builder (Item1) is returned.
                return CreateUserRoleMapLegacy(inManagedConnection, contentOnly, settings, settings2).Item1;
            }

            // The try/finally makes sure the static fetch-all flag is lowered again even when
            // grouping or rendering throws.
            try
            {
                // for the user role map we need ALL diactivated system users and teams as well
                FetchAll.FetchXML_FetchAllRecords = true;

                // Both dictionaries are filled by LicenseHelperDotNet.GetAppendAppModuleRoles and
                // later become the first two RoleGroups on the page.
                Dictionary<Guid, string> inSpecialRolesByGuid = new Dictionary<Guid, string>();
                Dictionary<Guid, string> inAdditionalSpecialRolesByGuid = new Dictionary<Guid, string>();

                if (_debug != null)
                {
                    _debug("Getting roles append app module roles!");
                }

                JSONLicensingRules.eSource AliasedValue;
                LicenseHelperDotNet.GetAppendAppModuleRoles(inManagedConnection, out AliasedValue, inSpecialRolesByGuid, inAdditionalSpecialRolesByGuid);


                List<User> Users = null;

                // Graph is used when the connection's Graph cache is enabled, or otherwise when
                // the product settings hold a non-blank SSO-TenantId.
                bool bProductUseMsGraph = false;

                if (inManagedConnection.UseMsGraphCache && inManagedConnection.MsGraphCache.Enabled)
                {
                    bProductUseMsGraph = true;
                }
                else
                {
                    bProductUseMsGraph = settings2.ContainsKey("SSO-TenantId") && !string.IsNullOrWhiteSpace(settings2["SSO-TenantId"]);
                }

                // Each grouping stays null unless the branch below fills it. Null groupings are
                // still passed to LicenseGroup and LicenseReportBuilder.
                IEnumerable<IGrouping<string, DataContainer>> groupedUsersByAssignmnetReason = null;
                IEnumerable<IGrouping<string, DataContainer>> groupedOtherUsersByDisabledReasonAll = null;
                IEnumerable<IGrouping<string, DataContainer>> groupedOtherUsersByTeamMember = null;
                IEnumerable<IGrouping<string, DataContainer>> groupedOtherUsersByQueue = null;
                IEnumerable<IGrouping<string, DataContainer>> groupedOtherUsersByApplicationUser = null;

                string queueName = null;
                bool bProductCountQueuesAsTeamMembers = false;

                // bool.TryParse accepts "true" in any case, and a missing or unparseable value
                // leaves bcBlueTeams false.
                bool bcBlueTeams = false;
                if (settings.ContainsKey("MSLicensingEnabled"))
                {
                    bool.TryParse(settings["MSLicensingEnabled"], out bcBlueTeams);
                }

                // The full Graph grouping runs only when Graph is available and the client setting
                // MSLicensingEnabled is true.
                bool bis = bProductUseMsGraph && bcBlueTeams;

                // This stays empty unless the Graph branch fills it; it feeds the "Roles assigned
                // to a team" RoleGroup.
                var specialRolesByGuid = new Dictionary<Guid, string>();

                if (bis)
                {
                    if (_debug != null)
                    {
                        _debug("Processing MSGraph part 1!");
                    }

                    IGraphApi graphApi = null;

                    // The cached Graph client is preferred and is pointed at the connection's
                    // debugger. Otherwise a new client is built for the tenant with the Licensing
                    // scope.
                    if (inManagedConnection.UseMsGraphCache && inManagedConnection.MsGraphCache.Enabled)
                    {
                        graphApi = inManagedConnection.MsGraphCache;
                        inManagedConnection.MsGraphCache.SetAlternativeDebugger(inManagedConnection.localDebugger);
                    }
                    else
                    {
                        // The tenant id must be a GUID string. The Guid constructor throws on
                        // anything else, and in this branch the exception reaches the caller.
                        graphApi = new MsGraphAPI(new Guid(settings2["SSO-TenantId"]), null, inManagedConnection.localDebugger, false, MsGraphAPI.Scope.Licensing);
                    }

                    if (_debug != null)
                    {
                        _debug("Got GraphAPI!");
                    }


                    // Get Team members
                    var usr = graphApi?.GetTeamMembersInCrm(inManagedConnection, true, null, inSpecialRolesByGuid);

                    if (_debug != null)
                    {
                        _debug("Got Team members!");
                    }

                    // usr holds the Graph team-member list for the CRM connection, with
                    // inSpecialRolesByGuid passed in.
                    try
                    {
                        // Roles of all users are flattened, duplicates removed with
                        // UserRoleComparer, and mapped RoleId to RoleName. If this throws, for
                        // example when ToDictionary meets a repeated RoleId, the error is logged
                        // and the dictionary stays empty.
                        specialRolesByGuid = usr.SelectMany(u => u.UserRoles).Distinct(new UserRoleComparer()).ToDictionary(x => x.RoleId, x => x.RoleName);
                    }
                    catch (Exception ex)
                    {
                        if (_debug != null)
                        {
                            _debug("Could not get specialRolesByGuid: " + ex.Message);
                        }

                        if (_debug != null)
                        {
                            _debug("Could not get specialRolesByGuid: " + ex.StackTrace);
                        }
                    }

                    if (_debug != null)
                    {
                        _debug("Got Team members part2!");
                    }

                    // Only licensed users are kept. The OrderBy before GroupBy makes the groups
                    // come out sorted by reason, because GroupBy keeps first-occurrence order.
                    // Example: reasons B, A, B give group A first, then group B with two entries.
                    groupedUsersByAssignmnetReason =
                        usr.Select(
                            u => new DataContainer
                            {
                                Name = u.displayName,
                                Email = u.userPrincipalName,
                                SystemUserId = u.Id,
                                TeamMemberReason = u.TeamMemberReason,
                                Roles = u.UserRoles,
                                IsLicensed = u.IsCrmLicensed
                            })
                            .Where(u => u.IsLicensed)
                            .OrderBy(d => d.TeamMemberReason)
                            .GroupBy(
                                x => x.TeamMemberReason,
                                x => x);

                    if (_debug != null)
                    {
                        _debug("Got grouped users!");
                    }

                    // This grouping holds the accounts whose IsOtherCountedAccount is Queue.
                    groupedOtherUsersByDisabledReasonAll =
                        usr.Select(
                            u => new DataContainer
                            {
                                Name = u.displayName,
                                Email = u.userPrincipalName,
                                SystemUserId = u.Id,
                                TeamMemberReason = u.TeamMemberReason,
                                IsOther = u.IsOtherCountedAccount == eOtherCountedAccount.Queue
                            })
                            .Where(u => u.IsOther == true)
                            .OrderBy(d => d.TeamMemberReason)
                            .GroupBy(
                                x => x.TeamMemberReason,
                                x => x);

                    if (_debug != null)
                    {
                        _debug("Got grouped users queues!");
                    }

                    // This grouping holds the accounts whose IsOtherCountedAccount is
                    // ApplicationUser, and each container keeps the Graph user in GraphUser.
                    groupedOtherUsersByTeamMember =
                        usr.Select(
                            u => new DataContainer
                            {
                                Name = u.displayName,
                                Email = u.userPrincipalName,
                                SystemUserId = u.Id,
                                TeamMemberReason = u.TeamMemberReason,
                                IsOther = u.IsOtherCountedAccount == eOtherCountedAccount.ApplicationUser,
                                GraphUser = u
                            })
                            .Where(u => u.IsOther == true)
                            .OrderBy(d => d.TeamMemberReason)
                            .GroupBy(
                                x => x.TeamMemberReason,
                                x => x);

                    if (_debug != null)
                    {
                        _debug("Got grouped users application users!");
                    }

                    // This grouping holds the accounts whose IsOtherCountedAccount is
                    // TeamAppPerUser.
                    groupedOtherUsersByQueue =
                        usr.Select(
                            u => new DataContainer
                            {
                                Name = u.displayName,
                                Email = u.userPrincipalName,
                                SystemUserId = u.Id,
                                TeamMemberReason = u.TeamMemberReason,
                                IsOther = u.IsOtherCountedAccount == eOtherCountedAccount.TeamAppPerUser,
                                GraphUser = u
                            })
                            .Where(u => u.IsOther == true)
                            .OrderBy(d => d.TeamMemberReason)
                            .GroupBy(
                                x => x.TeamMemberReason,
                                x => x);

                    if (_debug != null)
                    {
                        _debug("GOt grouped users app module!");
                    }

                    // Projection, filter, order key and group key all come from
                    // DelegateCache.Instance methods. The group key therefore need not be
                    // TeamMemberReason.
                    groupedOtherUsersByApplicationUser =
                        usr.Select(u => DelegateCache.Instance.ToRoleContainer(u))
                            .Where(u => DelegateCache.Instance.IsRoleContainer(u))
                            .OrderBy(d => DelegateCache.Instance.RoleContainerOrderKey(d))
                            .GroupBy(x => DelegateCache.Instance.RoleContainerGroupKey(x));
                }
                else
                {
                    if (_debug != null)
                    {
                        _debug("Bypassing MSGraph part 1: " + bProductUseMsGraph.ToString());
                    }

                    // With Graph configured but MSLicensingEnabled not true, Graph users are still
                    // read, but only to annotate the CRM users below. Any failure leaves Users
                    // null, which becomes an empty list.
                    if (bProductUseMsGraph)
                    {
                        try
                        {
                            IGraphApi graphApi = null;
                            if (inManagedConnection.UseMsGraphCache && inManagedConnection.MsGraphCache.Enabled)
                            {
                                graphApi = inManagedConnection.MsGraphCache;
                                inManagedConnection.MsGraphCache.SetAlternativeDebugger(inManagedConnection.localDebugger);
                            }
                            else
                            {
                                graphApi = new MsGraphAPI(new Guid(settings2["SSO-TenantId"]), null, inManagedConnection.localDebugger, false, MsGraphAPI.Scope.Licensing);
                            }

                            if (_debug != null)
                            {
                                _debug("Got GraphAPI!");
                            }

                            // Get Team members
                            Users = graphApi.GetTeamMembersInCrm(inManagedConnection, true, null, null);
                        }
                        catch
                        {
                            // nothing to do since we will later recurr to crm
                        }
                    }

                    if (Users == null)
                    {
                        Users = new List<User>();
                    }

                    // Queue counting needs exactly "true", compared case-sensitively here, plus a
                    // non-blank filter. The filter is then passed as the per-user field name to
                    // the CRM count.
                    if (settings2.ContainsKey("SSO-EnableCountQueuesAsTeamMembers") && settings2["SSO-EnableCountQueuesAsTeamMembers"] == "true" && settings2.ContainsKey("SSO-QueueOrUserQueueFilter") && !string.IsNullOrWhiteSpace(settings2["SSO-QueueOrUserQueueFilter"]))
                    {
                        bProductCountQueuesAsTeamMembers = true;
                        queueName = settings2["SSO-QueueOrUserQueueFilter"];
                    }

                    var systemUsersData = GetCrmFullUserCountInternal(inManagedConnection, 0, queueName);

                    foreach (var systemUser in systemUsersData)
                    {
                        // Every CRM user starts with the assigned-team-member flag set to false.
                        // It is overwritten only when a Graph user with the same Id exists.
                        systemUser.Attributes.Add(LicenseSourceInfoHtmlPage.cAssignedTeamMember, false);

                        // The lookup is a linear scan of Users for each CRM user, so cost grows
                        // with the product of both counts.
                        var user = Users.Where(u => u.Id == systemUser.Id).FirstOrDefault();

                        if (user != null)
                        {
                            systemUser.Attributes[LicenseSourceInfoHtmlPage.cAssignedTeamMember] = user.IsTeamMember;
                            // An assignment reason is added only for users matched in Graph;
                            // unmatched users carry just the false flag.
                            systemUser.Attributes.Add(LicenseSourceInfoHtmlPage.cAssignmentReason, user.TeamMemberReason);
                        }
                    }

                    // CRM users are converted through DelegateCache. Licensed ones are grouped by
                    // TeamMemberReason in ascending reason order.
                    groupedUsersByAssignmnetReason =
                        systemUsersData
                            .Select(u => DelegateCache.Instance.ToAssignedContainer(u))
                            .Where(u => u.IsLicensed)
                            .OrderBy(d => d.TeamMemberReason)
                            .GroupBy(
                                x => x.TeamMemberReason,
                                x => x);

                    // The "other" grouping is built only when Graph returned at least one user;
                    // otherwise it stays null.
                    if (Users.Count > 0)
                    {
                        groupedOtherUsersByDisabledReasonAll =
                            systemUsersData
                                .Select(u => DelegateCache.Instance.ToOtherContainer(u))
                                .Where(u => u.IsOther == true)
                                .OrderBy(d => d.TeamMemberReason)
                                .GroupBy(
                                    x => x.TeamMemberReason,
                                    x => x);
                    }
                }

                // The CSV uses only three of the five groupings and returns before any HTML is
                // built.
                if (getCSV)
                {
                    try
                    {
                        if (_debug != null)
                        {
                            _debug("CSV during costume CSV before definitions");
                        }

                        var ao = new LicenseReportBuilder(inManagedConnection, groupedUsersByAssignmnetReason, groupedOtherUsersByDisabledReasonAll, groupedOtherUsersByTeamMember, CSVSeparator);
                        return ao.BuildReport();
                    }
                    catch (Exception xccc)
                    {
                        // The original exception is kept as the inner exception, and its message
                        // is appended to the new one.
                        throw new Exception("An error occured while crerating the special CSV file: " + xccc?.Message, xccc);
                    }
                }

                if (_debug != null)
                {
                    _debug("CSV during costume CSV after definitions");
                }

                // Plain local copies of the flags and source value are handed to the page
                // constructor.
                bool contentOnly_Clone = contentOnly;
                bool bProductUseMsGraph_Clone = bProductUseMsGraph;
                bool bProductCountQueuesAsTeamMembers_Clone = bProductCountQueuesAsTeamMembers;
                JSONLicensingRules.eSource AliasedValue_Clone = AliasedValue;
                // The groups are passed to the page in this list order. The fourth argument is a
                // per-group flag that is true for assigned licences.
                List<LicenseGroup> groups = new List<LicenseGroup>() { new LicenseGroup("AssignedUserLicense",
                                                                                "Assigned User Licenses",
                                                                                groupedUsersByAssignmnetReason,
                                                                                true)};
                // When CountPapalUserAsTeamMember is true the title gets no suffix and the flag is
                // false. When it is false the explanatory suffix is added and the flag is true.
                // This group shows the ApplicationUser grouping.
                groups.Add(new LicenseGroup("UsersWhoAreNoTeamMember",
                                             "Users who are not a team member " +
                                                ((inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel).CountPapalUserAsTeamMember ? String.Empty : "(only considered as such if @CountPapalUserAsTeamMember@ is set to: 'false')"),
                                             groupedOtherUsersByTeamMember,
                                             !(inManagedConnection?.InitParameters?.SKULicenseModelInfo ?? SKULicenseModel.DefaultModel).CountPapalUserAsTeamMember));
                // This group shows the Queue grouping, and the next one shows the TeamAppPerUser
                // grouping, under the same title.
                groups.Add(new LicenseGroup("SpecialPermissionsByGroup",
                                            "Special Permissions (X/Team App=Team App per User)",
                                             groupedOtherUsersByDisabledReasonAll,
                                             false));
                groups.Add(new LicenseGroup("SpecialPermissionsBySystemUser",
                                            "Special Permissions (X/Team App=Team App per User)",
                                             groupedOtherUsersByQueue,
                                             false));
                // This group shows the grouping built through DelegateCache. In the CRM branch it
                // stays null.
                groups.Add(new LicenseGroup("SpecialQueueAssignment",
                                            "Special Queue Assignments",
                                             groupedOtherUsersByApplicationUser,
                                             false));

                List<RoleGroup> rgroups = new List<RoleGroup>() { new RoleGroup("RolesAssignedToSystemUser",
                                             "Roles (X/Standard/Team App=Team App per User)",
                                             inSpecialRolesByGuid),
                                           new RoleGroup("AppRolesAssignedToSystemUser",
                                             "Roles via app modules (X/Special Permission)",
                                             inAdditionalSpecialRolesByGuid)};
                // The suffix is read from the first container of the first group through a
                // resource key. With no groups the chain yields null, and concatenating null
                // leaves the title unchanged.
                string teamRolesSuffix = groupedOtherUsersByTeamMember?.FirstOrDefault()?.FirstOrDefault()?.ValueOrDefault(StringResources.GetString(-1797594830), string.Empty);
                rgroups.Add(new RoleGroup("AppRolesAssignedToTeam",
                                             "Roles assigned to a team (X/Standard=Team App/Team App per User)" + teamRolesSuffix,
                                             specialRolesByGuid));
                var licenseSourceInfoHtmlPage = new LicenseSourceInfoHtmlPage(
                    contentOnly_Clone,
                    bProductUseMsGraph_Clone,
                    bProductCountQueuesAsTeamMembers_Clone,
                    AliasedValue_Clone,
                    groups,
                    rgroups,
                    inManagedConnection, _debug);

                return licenseSourceInfoHtmlPage.HTML;
            }
            finally
            {
                // The flag is static and so shared by every caller; lowering it here limits
                // fetch-all paging to this report.
                FetchAll.FetchXML_FetchAllRecords = false;
            }
        }

        /// <summary>
        /// Returns role ids in one of two modes chosen by CrmExclusiveUserCounting. It returns null
        /// when anything throws, and also when the non-exclusive filter finds no roles.
        /// </summary>
        public static List<Guid> GetAppendAppModuleRoles(ManagedConnection inCrmConnection)
        {
            IDebugger debug = null;

            // A debugger exists only while debugging is active, and the connection's own debugger
            // is preferred. All logging below is skipped when debug is null.
            if (Debugger.DebuggingIsActive)
            {
                debug = inCrmConnection.localDebugger ?? Debugger.UserDebugger.Debugger("GetAppendAppModuleRoles", null);
            }

            try
            {
                Dictionary<Guid, string> _specialAppModuleRolesByGuid = new Dictionary<Guid, string>();

                debug?.Information("Getting AppModule from Plugins!");
                // The plugin's role map replaces the empty dictionary created above. Non-exclusive
                // mode later filters roles against its keys.
                _specialAppModuleRolesByGuid = LicenseHelperDotNet.AppModulePrivilegesPlugin(debug);
                string queryConditions = null;
                // These defaults apply only in non-exclusive mode. Exclusive mode sets them to
                // null, and string concatenation turns null into an empty string, so those parts
                // drop out of the query.
                string xQueryConditons = "<condition attribute='roleid' operator='not-null' />";
                string xEntityName = "role";

                if (inCrmConnection.CrmExclusiveUserCounting)
                {
                    queryConditions = JSONLicensingRules.Rules(inCrmConnection.InitParameters.OrganisationName).PrivilegeFilter;

                    xQueryConditons = null;
                    xEntityName = null;

                }
                else
                {
                    // Non-exclusive mode restricts the role query to a fixed list of two role ids.
                    queryConditions = "<condition attribute='roleid' operator='in'><value uiname=\"Basic User\" uitype=\"role\">{F5D040D5-0500-EB11-B7DB-00155D030671}</value><value uiname=\"CS - customer service roles\" uitype=\"role\">{f29ed905-aeff-e811-a970-000d3a10036e}</value></condition>";
                }

                // The FetchXML is made of resource fragments interleaved with the condition,
                // entity name and query conditions, then closed with fixed filter, entity and
                // fetch tags.
                string fetch = StringResources.GetString(-1797615069) +
                                                 xQueryConditons +
                                                 StringResources.GetString(-1797615075) +
                                                 xEntityName +
                                                 StringResources.GetString(-1797614903) +
                                                 queryConditions +
                                                 "        </filter>" +
                                                 "</entity>" +
                                                 "</fetch>";

                debug?.Information("Getting AppModule roles!");
                // Fetch returns XML text. The parsing below expects a "roles" root whose "role"
                // children each hold a GUID; any other shape throws and ends in the catch, which
                // returns null.
                var xDocRoles = XDocument.Parse(inCrmConnection.CrmCommunicator.Fetch(fetch));
                if (inCrmConnection.CrmExclusiveUserCounting)
                {
                    // In exclusive mode, the ids from the first query are the roles matched by the
                    // organisation's PrivilegeFilter.
                    var specialAppModuleRoleIds = xDocRoles.Element("roles").Elements("role").Select(x => Guid.Parse(x.Value)).ToList();

                    // RoleFilter from the same rules becomes the filter of a distinct query over
                    // systemuserroles, which returns the role ids that are actually assigned.
                    var xSpecialRoles = JSONLicensingRules.Rules(inCrmConnection.InitParameters.OrganisationName).RoleFilter;

                    string usedSpecialRolesQuery = "<fetch aggregate=\"false\" distinct=\"true\">" +
                                                     "  <entity name=\"systemuserroles\">" +
                                                     "        <attribute name=\"roleid\" />" +
                                                     "        <filter>" +
                                                        xSpecialRoles +
                                                     "        </filter>" +
                                                     "</entity>" +
                                                 "</fetch>";

                    xDocRoles = XDocument.Parse(inCrmConnection.CrmCommunicator.Fetch(usedSpecialRolesQuery));
                    // The result is the assigned roles minus the privilege-filtered ones. Example:
                    // assigned {A, B, C} and filtered {B} give [A, C].
                    var result = xDocRoles.Element("roles").Elements("role").Select(x => Guid.Parse(x.Value)).ToList().Except(specialAppModuleRoleIds).ToList();
                    return result;
                }
                else
                {
                    // filter only roles who had previously be given special rights
                    debug?.Information("AppModule plugin found: " + _specialAppModuleRolesByGuid.Count + " roles! Filtered roles with previously special permissions are: ");

                    // Keeps only the roles from the fixed list that the app-module plugin also
                    // reports. Each value is parsed twice, once to filter and once to select.
                    var result = xDocRoles.Element("roles").Elements("role").Where(x => _specialAppModuleRolesByGuid.ContainsKey(Guid.Parse(x.Value))).Select(x => Guid.Parse(x.Value)).ToList();

                    debug?.Information("Filtered roles with previously special permissions are: " + result.Count + " - " + string.Join(",", result.Select(x => x.ToString())));


                    if (result.Count > 0)
                    {
                        // Users holding one of the kept roles are retrieved by joining systemuser
                        // to systemuserroles and then to role. The attribute names for the
                        // columns, join keys and conditions come from resources.
                        QueryExpression query_searchUsersWithRoles = new QueryExpression("systemuser");
                        query_searchUsersWithRoles.ColumnSet = new ColumnSet(StringResources.GetString(-1797607414), StringResources.GetString(-1797607177));

                        var linkEntity3 = new LinkEntity("systemuser", "systemuserroles", StringResources.GetString(-1797607414), StringResources.GetString(-1797607414), JoinOperator.Inner);
                        linkEntity3.EntityAlias = "roleascription";
                        linkEntity3.Columns = new ColumnSet("roleid");

                        query_searchUsersWithRoles.LinkEntities.Add(linkEntity3);
                        query_searchUsersWithRoles.Criteria.AddCondition(StringResources.GetString(-1797607414), ConditionOperator.In, result.Select(x => (object)x).ToArray());

                        var linkEntity4 = new LinkEntity("systemuserroles", "role", "roleid", "roleid", JoinOperator.Inner);
                        linkEntity4.EntityAlias = "roleparent";
                        linkEntity4.Columns = new ColumnSet("roleid");

                        // The nested role link adds two conditions, a numeric minimum of 2 and a
                        // NotLike pattern, so only roles passing both count.
                        linkEntity4.LinkCriteria.AddCondition(StringResources.GetString(-1797612178), ConditionOperator.GreaterEqual, 2);
                        linkEntity4.LinkCriteria.AddCondition(StringResources.GetString(-1797607177), ConditionOperator.NotLike, StringResources.GetString(-1797612196));

                        linkEntity3.LinkEntities.Add(linkEntity4);
                        debug?.Information("Searching systemusers with previously assigned roles!");
                        var users = inCrmConnection.CrmCommunicator.RetrieveMultiple(query_searchUsersWithRoles);

                        debug?.Information("We have found systemusers with: " + string.Join(",", users.Entities.Select(x => x.ToString()).Distinct().ToArray()) + StringResources.GetString(-1797612274));

                        // Rows are grouped by the nested role id read from the "roleparent" alias,
                        // and only ids present in the plugin map are kept. Each distinct role
                        // appears once. The query runs lazily, when ToList is called on return.
                        IEnumerable<Guid> result_appModuleAffected =
                            users.Entities
                            .GroupBy(x => ((AliasedValue)x.GetAttributeValue<AliasedValue>("roleparent").Value).Value as Guid?, it => it)
                            .Where(x => _specialAppModuleRolesByGuid.ContainsKey(x.Key.Value))
                            .Select(x => x.Key.Value);

                        debug?.Information("Providing: " + result.Count + " roles with previously special permissions which were affected by team member reasons: " + string.Join(",", result.Select(x => x.ToString())));

                        return result_appModuleAffected.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                debug?.Error("An error occured in the plugin for app module roles!", ex);
            }

            return null;
        }

        /// <summary>
        /// Item2 of the returned tuple is an empty builder on every return path. Settings not
        /// passed in are fetched here with GetSettings2.
        /// </summary>
        public static Tuple<StringBuilder, StringBuilder> CreateUserRoleMapLegacy(ManagedConnection inManagedConnection, bool contentOnly = false, Dictionary<string, string> inSettings = null, Dictionary<string, string> inSettingsProduct = null)
        {
            var sb = new StringBuilder();

            // we retrieve the client as well as product setting
            if (inManagedConnection == null)
            {
                return new Tuple<StringBuilder, StringBuilder>(sb, new StringBuilder());
            }

            Dictionary<string, string> settings = inSettings ?? GetSettings2(true, inManagedConnection);
            Dictionary<string, string> settings2 = inSettingsProduct ?? GetSettings2(false, inManagedConnection);


            // Without a product tenant id, the report is built from CRM data. With one, only a
            // fixed resource block is returned.
            if (!settings2.ContainsKey("SSO-TenantId") || string.IsNullOrWhiteSpace(settings2["SSO-TenantId"]))
            {
                // A missing key or a null value gives "Deactivated"; "true" in any case gives
                // "Active".
                string ClientMsLicensingState = (settings.ContainsKey("MSLicensingEnabled") && settings["MSLicensingEnabled"]?.ToLower() == "true") ? "Active" : "Deactivated";

                bool IsQueueCounting = false;
                string queueName = null;
                // This uses the same rule as CreateUserRoleMap: exactly "true" plus a non-blank
                // filter.
                if (settings2.ContainsKey("SSO-EnableCountQueuesAsTeamMembers") && settings2["SSO-EnableCountQueuesAsTeamMembers"] == "true" && settings2.ContainsKey("SSO-QueueOrUserQueueFilter") && !string.IsNullOrWhiteSpace(settings2["SSO-QueueOrUserQueueFilter"]))
                {
                    IsQueueCounting = true;
                    queueName = settings2["SSO-QueueOrUserQueueFilter"];
                }

                var ro = new StringBuilder(StringResources.GetString(-1797619561));
                ro.Append(StringResources.GetString(-1797594741));
                ro.Append(StringResources.GetString(-1797591467));
                ro.Append(StringResources.GetString(-1797591535));
                ro.Append(StringResources.GetString(-1797591319));
                ro.Append(StringResources.GetString(-1797591385));
                ro.Append(StringResources.GetString(-1797591171));
                ro.Append(StringResources.GetString(-1797591249));

                if (IsQueueCounting)
                {
                    // The queue filter is escaped with SecurityElement.Escape before it is placed
                    // inside the FetchXML, so characters such as < or & cannot break the query.
                    ro.Append(StringResources.GetString(-1797591047) + SecurityElement.Escape(queueName) + StringResources.GetString(-1797591114));
                }

                ro.Append(StringResources.GetString(-1797591147));
                ro.Append(StringResources.GetString(-1797615927));
                ro.Append(StringResources.GetString(-1797591990));
                ro.Append(StringResources.GetString(-1797592018));
                ro.Append(StringResources.GetString(-1797591918));
                ro.Append(StringResources.GetString(-1797591739));
                ro.Append(StringResources.GetString(-1797618807));
                ro.Append(StringResources.GetString(-1797618807));
                ro.Append(StringResources.GetString(-1797591771));
                ro.Append(StringResources.GetString(-1797616640));

                EntityCollection ec = null;

                try
                {
                    // HandleFetchPaging runs the query through the connection's RetrieveMultiple
                    // delegate. Any error is rethrown with a user-role-mapping message and the
                    // original as inner exception.
                    ec = FetchAll.HandleFetchPaging(new FetchExpression(ro.ToString()), x => inManagedConnection.CrmCommunicator.RetrieveMultiple(x), true);
                }
                catch (Exception ex)
                {
                    throw new Exception("Executing fetch query for user role mapping failed!", ex);
                }

                // The organisation label reads "name; friendly name".
                var OrgFriendlyName = inManagedConnection.InitParameters.OrganisationName + "; " + inManagedConnection.InitParameters.OrganisationFriendlyName;
                var crmVersion = inManagedConnection.CrmVersion;


                // Maps each user's domain name to that user's role names. A user without a role
                // still gets an entry with an empty list, and rows repeating a role add it again.
                Dictionary<string, List<string>> result_appModuleAffected = new Dictionary<string, List<string>>();
                foreach (var entity in ec.Entities)
                {
                    var SystemUserDomain = entity.GetAttributeValue<string>("domainname");
                    // The role name comes from the aliased "role.name" column when the row has it,
                    // otherwise null, and null is not added to the list.
                    var SystemUserRole = entity.Attributes.ContainsKey("role.name") ? ((AliasedValue)entity.GetAttributeValue<AliasedValue>("role.name")).Value?.ToString() : null;

                    if (!result_appModuleAffected.ContainsKey(SystemUserDomain))
                    {
                        result_appModuleAffected.Add(SystemUserDomain, new List<string>());
                    }

                    if (SystemUserRole != null)
                    {
                        result_appModuleAffected[SystemUserDomain].Add(SystemUserRole);
                    }
                }

                string headStyle = StringResources.GetString(-1797591600);
                string footerScript = StringResources.GetString(-1797592233);
                string legendStyle = StringResources.GetString(-1797592838);
                string headScript = StringResources.GetString(-1797592763);
                string footerHtml = StringResources.GetString(-1797589391);
                string headStyleAlt = StringResources.GetString(-1797589012);
                // userCount is the number of distinct domain names, so it includes users without
                // roles.
                int userCount = result_appModuleAffected.Count();

                // Page head parts are written only for a full page; contentOnly output starts
                // directly with the report body.
                if (!contentOnly)
                {
                    sb.Append(StringResources.GetString(-1797589644));
                    sb.Append(StringResources.GetString(-1797589663));
                    sb.AppendLine(headScript);
                    sb.AppendLine(headStyle);
                    sb.AppendLine(headStyleAlt);
                    sb.Append(StringResources.GetString(-1797589678));
                    sb.Append(StringResources.GetString(-1797589668));
                }

                sb.Append(StringResources.GetString(-1797589687));
                sb.Append(StringResources.GetString(-1797589514));
                // The organisation label is escaped before it is inserted into the HTML.
                sb.Append(StringResources.GetString(-1797589574) + SecurityElement.Escape(OrgFriendlyName) + StringResources.GetString(-1797589630));
                sb.Append(string.Format(StringResources.GetString(-1797590402), crmVersion));
                sb.Append(StringResources.GetString(-1797590476) + ClientMsLicensingState + StringResources.GetString(-1797589630));
                sb.Append(string.Format(StringResources.GetString(-1797590285), IsQueueCounting));
                sb.Append(string.Format(StringResources.GetString(-1797590352), userCount));
                sb.Append(StringResources.GetString(-1797590145));
                sb.Append(StringResources.GetString(-1797590168));
                sb.Append(StringResources.GetString(-1797590248));
                sb.AppendLine(legendStyle);
                sb.Append(StringResources.GetString(-1797590028));
                sb.Append(StringResources.GetString(-1797590050));
                sb.Append(StringResources.GetString(-1797590075));
                sb.Append(StringResources.GetString(-1797590087));
                sb.Append(StringResources.GetString(-1797590114));
                sb.Append(StringResources.GetString(-1797590918));
                sb.Append(StringResources.GetString(-1797590929));

                foreach (var keyValue in result_appModuleAffected)
                {
                    // Each row gets the escaped domain, its role count and the escaped roles
                    // joined by a divider span. Example: roles ["A", "B"] give count 2 and "A<span
                    // class=\"divider divider_style6\"></span>B".
                    sb.Append(string.Format(StringResources.GetString(-1797590949),
                        SecurityElement.Escape(keyValue.Key),
                        keyValue.Value.Count(),
                        string.Join(@"<span class=""divider divider_style6""></span>", keyValue.Value.Select(r => SecurityElement.Escape(r)).ToArray())
                        ));
                }

                sb.Append(StringResources.GetString(-1797590698));
                sb.Append(StringResources.GetString(-1797590145));

                // The footer parts mirror the head parts and are likewise omitted for contentOnly.
                if (!contentOnly)
                {
                    sb.AppendLine(footerScript);
                    sb.AppendLine(footerHtml);
                    sb.Append(StringResources.GetString(-1797590719));
                    sb.Append(StringResources.GetString(-1797590733));
                }

                return new Tuple<StringBuilder, StringBuilder>(sb, new StringBuilder());
            }
            else
            {
                #region Handle User Information
                // With a tenant id the block is returned as is for contentOnly, and otherwise
                // wrapped between two resource fragments.
                string htmlBlueTeam = StringResources.GetString(-1797590723);
                if (contentOnly)
                {
                    sb.Append(htmlBlueTeam);
                }
                else
                {
                    sb.Append(StringResources.GetString(-1797587391) + htmlBlueTeam + StringResources.GetString(-1797587423));
                }

                #endregion

                return new Tuple<StringBuilder, StringBuilder>(sb, new StringBuilder());
            }
        }

        private sealed partial class DelegateCache
        {
            /// <summary>
            /// A single shared instance whose methods serve as the projections, filters and keys in
            /// the LINQ groupings of CreateUserRoleMap.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();
        }

        private sealed partial class ConnectionHolder
        {
            /// <summary>
            /// Set before the holder's FetchEntities methods are handed out as delegates in
            /// GetCrmFullUserCountInternal, which query through this connection.
            /// </summary>
            public ManagedConnection Connection;
            public Func<QueryBase, EntityCollection> FetchAllFunc;
            public Func<QueryBase, EntityCollection> FetchAllFuncAlt;
        }
    }
}

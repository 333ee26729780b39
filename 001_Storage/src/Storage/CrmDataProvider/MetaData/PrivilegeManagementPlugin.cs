/*
 * Decides whether a CRM user holds each of three fixed create privileges. It first asks the server
 * for the user's privileges and removes every matched name from the out list. Only when names
 * remain does it run a FetchXML query over the user's active roles that link to privileges of
 * those names, removing what that finds. The method returns true only when the out list ends up
 * empty. On any failure it replaces the list with a single message and throws a wrapped exception.
 */
namespace Storage.CrmDataProvider.MetaData {
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using static CrmDataProvider.PerfectCoding.Debugger;
    public static class PrivilegeManagementPlugin {
        public static bool UserHasLicensingRequiredRoles(Guid inUserId, out List<string> outFailedPrivilges, ManagedConnection inCrmConnection) {
            bool lret = false;
            try {
                // The key is the privilege name reported back to the caller, and the value is the
                // privilege id compared against the server response; the three ids differ, so the
                // reverse lookup further down finds exactly one key each.
                Dictionary<string, Guid> privilegeDictionary = new Dictionary<string, Guid>();
                privilegeDictionary.Add("prvCreateptm_activity_monitoring", new Guid("fbd59871-6f0e-e611-80d2-00155dbafa9b"));
                privilegeDictionary.Add("prvCreateptm_department_license", new Guid("e9b50c7f-6e0e-e611-80d2-00155dbafa9b"));
                privilegeDictionary.Add("prvCreateptm_kpi_monitoring", new Guid("7a8c8589-7f0e-e611-80d2-00155dbafa9b"));

                // Every name starts as failed and each match removes it, so an empty list means
                // all three were found.
                outFailedPrivilges = privilegeDictionary.Select(privilege => privilege.Key).ToList();

                // Both argument checks throw inside the outer try, so the caller sees them wrapped
                // by the catch at the end, with the out list already replaced.
                if (inUserId == Guid.Empty) {
                    throw new Exception("Parameter 'inUserId' darf nicht initial sein.");
                }

                if (inCrmConnection == null) {
                    throw new Exception("Parameter 'inCrmConnection' darf nicht initial sein.");
                }

                var retrieveUserPrivilegesRequest = new RetrieveUserPrivilegesRequest {
                    UserId = inUserId
                };

                RetrieveUserPrivilegesResponse retrieveUserPrivilegesResponse = null;

                try {
                    retrieveUserPrivilegesResponse = (RetrieveUserPrivilegesResponse)inCrmConnection.Execute(retrieveUserPrivilegesRequest);
                }
                catch (Exception ex) {
                    // Kept as the inner exception so the server error stays visible after the
                    // outer catch wraps it once more.
                    throw new Exception("Die Berechtigungen des aktuellen Benutzers konnten nicht gelesen werden.", ex);
                }

                // Alle Rechte des Benutzers, die auf der Privilege-Liste vorkommen
                var explicitPrivileges = retrieveUserPrivilegesResponse.RolePrivileges.Where(rolePrivilege => privilegeDictionary.Values.Contains(rolePrivilege.PrivilegeId)).Select(rolePrivilege => rolePrivilege.PrivilegeId).ToList();

                // Alle Privilegien, die explizit an der Rolle hängen und die auf der Privilege-Liste vorkommen
                foreach (var privilege in explicitPrivileges) {
                    if (privilegeDictionary.Values.Contains(privilege)) {
                        var privilegeName = privilegeDictionary.First(kvp => kvp.Value == privilege).Key;
                        // A privilege granted through several roles appears more than once in
                        // RolePrivileges; after the first removal its name is gone and later
                        // copies change nothing.
                        if (outFailedPrivilges.Contains(privilegeName)) {
                            outFailedPrivilges.Remove(privilegeName);
                        }
                    }
                }

                // Example: if two of the three ids are found, one name is left, Count is 1, the
                // result is false, and the role query below runs with just that name.
                lret = outFailedPrivilges.Count == 0;

                // Das sind die, die nicht explizit gesetzt wurden => dort wird der Weg über die Security-Roles gesucht, wenn die Liste nicht schon leer ist
                if (!lret) {
                    // The query starts at roles with state code 0, inner-joins them through
                    // roleprivileges to privilege rows whose name is in the open list, and links
                    // them through systemuserroles to the one user, so a row exists only for an
                    // active role of this user holding such a privilege.
                    string fetchXml = @"<fetch mapping=""logical"">
                                <entity name=""role"">
                                    <attribute name=""roleid"" />
                                    <attribute name=""name"" />
                                    <filter type=""and"">
                                        <condition attribute=""stateCode"" operator=""eq"" value=""0"" />
                                    </filter>
                                    <link-entity name=""roleprivileges"" from=""roleid"" to=""roleid"" link-type=""inner"" alias=""roleprivileges_BaseView"">
                                        <link-entity name=""privilege"" from=""privilegeid"" to=""privilegeid"" link-type=""inner"" alias=""privilege_BaseView"">
                                            <attribute name=""name"" />
                                            <filter type=""and"">
                                                <condition attribute=""name"" operator=""in"">";

                    // One value element per still-missing name; the names come from the dictionary
                    // keys above.
                    foreach (string failedPrivilege in outFailedPrivilges) {
                        fetchXml = fetchXml + "<value>" + failedPrivilege + "</value>";
                    }

                    // Concat over an object array formats inUserId with Guid's default string
                    // form, the hyphenated 36-character one.
                    fetchXml = string.Concat(new object[] { fetchXml, @"</condition>
                                            </filter>
                                        </link-entity>
                                    </link-entity>
                                    <link-entity name=""systemuserroles"" from=""roleid"" to=""roleid"" visible=""false"">
                                        <link-entity name=""systemuser"" from=""systemuserid"" to=""systemuserid"">
                                            <attribute name=""businessunitid"" />
                                            <attribute name=""systemuserid"" />
                                            <attribute name=""alvoria_lizenzmax"" />
                                            <attribute name=""employeeid"" />
                                            <attribute name=""firstname"" />
                                            <attribute name=""internalemailaddress"" />
                                            <attribute name=""lastname"" />
                                            <filter type=""and"">
                                                <condition attribute=""systemuserid"" operator=""eq"" value=""", inUserId, @""" />
                                            </filter>" });
                    fetchXml += @"
                                        </link-entity>
                                    </link-entity>
                                </entity>
                            </fetch>";

                    var resultCollection = (EntityCollection)null;

                    try {
                        resultCollection = inCrmConnection.RetrieveMultiple(new FetchExpression(fetchXml));
                    }
                    catch (Exception ex) {
                        throw new Exception("Die Security-Roles des Benutzers konnten nicht gefunden werden.", ex);
                    }

                    for (int i = 0; i < resultCollection.Entities.Count; i++) {
                        // GetAttributeValue returns null when a row lacks that attribute; null
                        // matches no name, so such a row removes nothing.
                        var privilegeName = resultCollection.Entities[i].GetAttributeValue<string>("*.name");

                        if (outFailedPrivilges.Contains(privilegeName)) {
                            outFailedPrivilges.Remove(privilegeName);
                        }
                    }

                    lret = outFailedPrivilges.Count == 0;
                }
            }
            catch (Exception ex) {
                // Catches the argument checks, the two wrapped service failures and anything else
                // alike; the out list then holds only this message instead of privilege names, and
                // the thrown message appends the cause's message directly after the fixed text.
                lret = false;
                outFailedPrivilges = new List<string>() { "UserHasLicensingRequiredRoles: Unerwartete Exception bei der Überprüfung der Benutzerberechtigungen" };
                throw new Exception("Unerwartete Exception bei der Überprüfung der Benutzerberechtigungen" + ex?.Message, ex);
            }

            return lret;
        }
    }
}

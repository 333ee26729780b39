/*
 * Builds a delimited text report of licensed users. It writes a header line, then one line per
 * user group from three grouped sets in fixed order: expiring members, expiring admins and expired
 * users, flagged in the Admin and Expired columns accordingly. For each group, the first record
 * decides where the roles come from. If it carries a Graph user, the roles are that user's roles;
 * otherwise each record adds one role built from its aliased organization and user-type values.
 * Every role is tagged Guest or Member and counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.Licensing;
using Storage.MSGraphAPI;

/// <summary>
/// Class responsible for building the expiration report of the licensed users
/// </summary>
internal sealed class LicenseReportBuilder
{
    #region Private Members
    IEnumerable<IGrouping<String, DataContainer>> memberUsersExpiring;
    IEnumerable<IGrouping<String, DataContainer>> adminUsersExpiring;
    IEnumerable<IGrouping<String, DataContainer>> expiredUsers;
    ManagedConnection connection;
    String columnSeparator;
    #endregion

    #region Internal Methods
    /// <summary>
    /// Constructor of the class
    /// </summary>
    /// <param name="connection">Autheticated connection to the target organization</param>
    /// <param name="expiringMembers">Expiring licenses of the members</param>
    /// <param name="expiringAdmins">Expiring licenses of the admins</param>
    /// <param name="expired">Expired licenses</param>
    /// <param name="separator">Column separator of the report</param>
    internal LicenseReportBuilder(ManagedConnection connection, IEnumerable<IGrouping<String, DataContainer>> expiringMembers, IEnumerable<IGrouping<String, DataContainer>> expiringAdmins,
        IEnumerable<IGrouping<String, DataContainer>> expired, String separator = ";")
    {
        memberUsersExpiring = expiringMembers;
        adminUsersExpiring = expiringAdmins;
        this.expiredUsers = expired;
        this.connection = connection;
        // A null, blank, or three-or-more-character separator falls back to ';', so "||" is kept
        // but "---" becomes ';'.
        this.columnSeparator = !string.IsNullOrWhiteSpace(separator) && separator.Length < 3 ? separator : ";";
    }

    /// <summary>
    /// Method to create the expiration report
    /// </summary>
    /// <returns>Separated text report</returns>
    internal StringBuilder BuildReport()
    {
        return GetReport();
    }
    #endregion
    #region Private Methodes
    private StringBuilder GetReport()
    {
        StringBuilder builder = new StringBuilder();
        // The count in the header is that of the expiring-member groups only; if that set is null,
        // the null prints as empty text, giving "License ()".
        builder.AppendLine(String.Concat(new object[] { "License (", memberUsersExpiring?.Count(), ")", columnSeparator, "Admin", columnSeparator, "Expired", columnSeparator, "Member", columnSeparator, "Guest", columnSeparator, "Licensing Roles" }));

        AppendUsers(builder, memberUsersExpiring, false, false);
        AppendUsers(builder, adminUsersExpiring, true, false);
        AppendUsers(builder, expiredUsers, false, true);

        // Each data line already ends with its own line break, so this adds one blank line at the
        // end.
        builder.Append("\r\n");
        return builder;
    }

    private void AppendUsers(StringBuilder builder, IEnumerable<IGrouping<String, DataContainer>> users, bool isAdmin, bool isExpired)
    {
        // A null or empty set adds no lines.
        if (users != null && users.Count() > 0)
        {
            foreach (IGrouping<String, DataContainer> g in users)
            {
                List<string> roles = new List<string>();
                int members = 0;
                int guests = 0;
                // Only this first record is checked for Graph data; the other records of the group
                // are read only in the non-Graph branch.
                DataContainer entity = g != null ? g.FirstOrDefault() : null;

                if (entity?.IsGraphObject == true && entity.GraphUser != null)
                {
                    // add display name and role type for reporting
                    foreach (var role in entity.GraphUser.UserRoles)
                    {
                        // A Graph role with no name is reported under GLOBAL.
                        string dn = !string.IsNullOrEmpty(role.RoleName) ? role.RoleName : "GLOBAL";
                        // Besides reporting, this sets the type on each Graph role object itself:
                        // B2B sources become SourceMatch and all others become Other.
                        if (role.RoleSource == "B2B")
                        {
                            // Guest user for this entity
                            roles.Add(dn + " (Guest)");
                            role.SetType(UserRole.eRoleTypes.SourceMatch);
                            guests++;
                        }
                        else
                        {
                            // Member user for this entity
                            roles.Add(dn + " (Member)");
                            role.SetType(UserRole.eRoleTypes.Other);
                            members++;
                        }
                    }
                }
                else
                {
                    foreach (DataContainer userRecord in g)
                    {
                        Boolean isGuestUser = false;
                        try
                        {
                            // Only the exact text "B2B" marks a guest; a missing value or a failed
                            // cast is swallowed and leaves the record counted as a Member.
                            isGuestUser = userRecord.Contains("userid.osp_requestedusertype") ? ((AliasedValue)userRecord["userid.osp_requestedusertype"]).Value?.ToString() == "B2B" : false;
                        }
                        catch (Exception) { }

                        String licenseOwner = null;
                        try
                        {
                            licenseOwner = userRecord.Contains("org.name") ? ((AliasedValue)userRecord["org.name"]).Value?.ToString() : null;
                        }
                        catch (Exception) { }
                        // An absent, unreadable or empty organization name is reported as GLOBAL.
                        if (String.IsNullOrEmpty(licenseOwner))
                            licenseOwner = "GLOBAL";

                        if (isGuestUser)
                        {
                            roles.Add(licenseOwner + " (Guest)");
                            guests++;
                        }
                        else
                        {
                            roles.Add(licenseOwner + " (Member)");
                            members++;
                        }
                    }
                }

                // Roles are joined with ',' under the default ';' separator and with ';' under any
                // other, so the list stays in its one cell.
                String roleListSeparator = this.columnSeparator != ";" ? ";" : ",";
                // Columns follow the header order: key, admin flag, expired flag, member count,
                // guest count, roles. A member-set group "u1" with one guest record under org "A"
                // gives u1;No;No;0;1;A (Guest).
                builder.AppendLine(String.Concat(new object[] { g.Key, columnSeparator, isAdmin ? "Yes" : "No", columnSeparator, isExpired ? "Yes" : "No", columnSeparator, members, columnSeparator, guests, columnSeparator, string.Join(roleListSeparator, roles) }));
            }
        }
    }
#endregion
}

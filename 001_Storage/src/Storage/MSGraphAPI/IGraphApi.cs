/*
 * Contract for user lookups: all users or those with given CRM UPNs, CRM team members with an
 * optional connection, cache and role map, SKU license data, and a per-UPN read-only check.
 */
using Storage.CrmDataProvider;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Web;

namespace Storage.MSGraphAPI
{
    public interface IGraphApi
    {
        UserCollection GetUsers();
        UserCollection GetUsers(List<string> crmUpns);
        List<User> GetTeamMembersInCrm(ManagedConnection inParsedConnection = null, bool inCreateUserOverview = false, IEnumerable<User> inTMCache = null, Dictionary<Guid, string> inRelevantRoles = null);
        SkuLicense SkuLicense(SKULicenseModelInfo ActiveLicenseModel);
        bool UserIsReadOnlyUsers(string inUpn);
    }
}

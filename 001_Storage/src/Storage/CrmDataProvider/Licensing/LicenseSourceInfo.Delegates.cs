using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.WebService;
using Storage.MSGraphAPI;

namespace Storage.CrmDataProvider.Licensing
{
    public partial class LicenseSourceInfo
    {
        /// <summary>
        /// Label of the SKUs added from the licensing rules; with the running index it gives
        /// Symbol1, Symbol2, ...
        /// </summary>
        public enum eAdditionalSKUDescription
        {
            Symbol
        }

        private sealed partial class DelegateCache
        {
            /// <summary>
            /// A Graph user with its roles. Users holding roles are listed, ordered and grouped by
            /// team-member reason like the other groups.
            /// </summary>
            public DataContainer ToRoleContainer(User u) => new DataContainer
            {
                Name = u.displayName,
                Email = u.userPrincipalName,
                SystemUserId = u.Id,
                TeamMemberReason = u.TeamMemberReason,
                Roles = u.UserRoles,
                GraphUser = u
            };

            public bool IsRoleContainer(DataContainer d) => d.Roles.Count > 0;

            public string RoleContainerOrderKey(DataContainer d) => d.TeamMemberReason;

            public string RoleContainerGroupKey(DataContainer d) => d.TeamMemberReason;

            /// <summary>
            /// A CRM user: licensed, unless Graph marked it as an assigned team member; then it
            /// counts as other.
            /// </summary>
            public DataContainer ToAssignedContainer(Entity e) => new DataContainer(e)
            {
                Name = e.GetAttributeValue<string>("fullname"),
                Email = e.GetAttributeValue<string>("domainname"),
                SystemUserId = e.Id,
                TeamMemberReason = e.GetAttributeValue<string>(LicenseSourceInfoHtmlPage.cAssignmentReason),
                IsLicensed = !e.GetAttributeValue<bool>(LicenseSourceInfoHtmlPage.cAssignedTeamMember),
                IsOther = e.GetAttributeValue<bool>(LicenseSourceInfoHtmlPage.cAssignedTeamMember)
            };

            public DataContainer ToOtherContainer(Entity e) => ToAssignedContainer(e);
        }

        private sealed partial class ConnectionHolder
        {
            /// <summary>
            /// All pages of the fetch.
            /// </summary>
            public List<Entity> FetchEntities(string inFetchXml)
            {
                return FetchAll.HandleFetchPaging(new FetchExpression(inFetchXml), FetchAllFunc ?? (FetchAllFunc = Connection.CrmCommunicator.RetrieveMultiple), true).Entities.ToList();
            }

            /// <summary>
            /// The fetch rows grouped by the user attribute: the first row of each user with the
            /// role names of its rows (the link alias plus ".name").
            /// </summary>
            public Dictionary<Entity, List<string>> FetchEntities(string inFetchXml, string inUserAttribute, string inRoleAlias)
            {
                return FetchEntities(inFetchXml)
                    .GroupBy(e => e.GetAttributeValue<string>(inUserAttribute))
                    .ToDictionary(g => g.First(), g => g.Select(e => e.GetAttributeValue<AliasedValue>(inRoleAlias + ".name")?.Value?.ToString()).ToList());
            }
        }
    }
}

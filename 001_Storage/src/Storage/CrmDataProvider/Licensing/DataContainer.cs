/*
 * Reads user attributes the same way whether they come from a CRM Entity or a Graph User. Each
 * accessor checks the entity first, then the Graph user, then falls back to a default, so the
 * entity wins when both are set.
 */
using Microsoft.Xrm.Sdk;
using Storage.MSGraphAPI;
using System;
using System.Collections.Generic;
namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// Wraps either a CRM entity or a Graph user. Each constructor sets only one of them, so at
    /// most one is non-null. The licence report fills the plain fields below.
    /// </summary>
    public class DataContainer
    {
        private Entity crmUser;
        private User ldapUser;

        public DataContainer()
        {
        }
        public DataContainer(Entity inData)
        {
            CrmUser = inData;
        }
        public DataContainer(User inUser)
        {
            LdapUser = inUser;
        }

        /// <summary>
        /// Lets an Entity be passed wherever a DataContainer is expected, wrapping it through the
        /// Entity constructor.
        /// </summary>
        public static implicit operator DataContainer(Entity ent)
        {
            return new DataContainer(ent);
        }

        public bool IsGraphObject { get { return LdapUser != null; } }

        private Entity CrmUser { get => crmUser; set => crmUser = value; }
        private User LdapUser { get => ldapUser; set => ldapUser = value; }
        /// <summary>
        /// This setter leaves any CRM entity in place. A container built from an Entity can
        /// therefore end up with both sources set, and then every accessor reads the entity.
        /// </summary>
        public User GraphUser { get { return LdapUser; } set { LdapUser = value; } }

        public string Name { get; set; }
        public string Email { get; set; }
        public Guid SystemUserId { get; set; }
        public string TeamMemberReason { get; set; }
        public List<UserRole> Roles { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsOther { get; set; }

        public ValueContainer<T> GetAttributeValue<T>(string inName)
        {
            if (CrmUser != null)
            {
                return new ValueContainer<T>(CrmUser.GetAttributeValue<T>(inName));
            }
            else if (LdapUser != null)
            {
                return new ValueContainer<T>(User.GetCrmLikeValue(LdapUser, inName));
            }
            else
                return new ValueContainer<T>(default(T));
        }

        public Boolean Contains(string inName)
        {
            if (CrmUser != null)
            {
                return CrmUser.Contains(inName);
            }
            else if (LdapUser != null)
            {
                // For a Graph user this only asks whether the name has a CRM mapping, not whether
                // the user holds a value for it.
                return User.CrmMapping.ContainsKey(inName);
            }
            return false;
        }

        public object this[string inName]
        {
            get
            {
                if (CrmUser != null)
                {
                    return CrmUser[inName];
                }
                else if (LdapUser != null)
                {
                    // The two sources return different types: the raw CRM attribute object, or a
                    // ValueContainer<string> for a Graph user.
                    return new ValueContainer<string>(User.GetCrmLikeValue(LdapUser, inName));
                }
                else
                {
                    return null;
                }
            }
        }

        public string ValueOrDefault(string inName, string inDefault = "")
        {
            if (CrmUser != null)
            {
                return CrmUser.ValueOrDefault(inName, inDefault);
            }
            else if (LdapUser != null)
            {
                // The Graph branch does not use inDefault and gives an empty string when there is
                // no value. With neither source set, the method returns null.
                return User.GetCrmLikeValue(LdapUser, inName)?.ToString() ?? string.Empty;
            }
            else
            {
                return null;
            }
        }
    }
}

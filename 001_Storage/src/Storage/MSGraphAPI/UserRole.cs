/*
 * Parses a pipe-delimited role string into a UserRole and tags it with eRoleTypes flags based on
 * its PAPAL relevance and its source path. Reason turns those flags into readable text.
 * MergePapalModules folds the PAPAL modules of other roles into this one as a '~'-joined list.
 * UserRoleComparer treats two roles as equal by RoleId alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace Storage.MSGraphAPI
{
    [DataContract]
    public class UserRole
    {
        /// <summary>
        /// Each value is a single bit, so SetType can OR several together and Reason can test each
        /// bit on its own.
        /// </summary>
        [Flags]
        public enum eRoleTypes
        {
            Default = 1 << 0,
            SourceMatch = 1 << 1,
            Other = 1 << 2,
            Spare4 = 1 << 3,
            PapalRelevantFlag = 1 << 4,
            PapalModuleFlag = 1 << 5,
            Spare7 = 1 << 6,
        }

        const string licIrrelText = "irrelevant";
        const string licRelText = "Licensing relevant";
        private eRoleTypes _licType;

        public UserRole(string inRawValue)
        {
            _licType = eRoleTypes.Default;
            // Expects at least six '|'-separated fields: name, relevant, id, has-module, module,
            // source. Fewer fields throw IndexOutOfRangeException, and a field that is not a
            // boolean or GUID throws from the matching Parse.
            var s = inRawValue.Split('|');
            RoleName = s[0];
            PapalRelevant = bool.Parse(s[1].ToLower());
            RoleId = Guid.Parse(s[2]);
            HasPapalModuleName = bool.Parse(s[3]);
            PapalModule = s[4];
            RoleSource = s[5];

            if (PapalRelevant)
                SetType(eRoleTypes.PapalRelevantFlag);
            // After construction exactly one of SourceMatch or Other is set, so Reason starts with
            // either "Global Admin" or "Direct".
            if (RoleSource.Like("*/Company Administrator*"))
                SetType(eRoleTypes.SourceMatch);
            else
                SetType(eRoleTypes.Other);
        }

        public string Reason
        {
            get
            {
                var ctx = string.Empty;
                if ((_licType & eRoleTypes.SourceMatch) == eRoleTypes.SourceMatch)
                {
                    ctx += "Global Admin ";
                }
                if ((_licType & eRoleTypes.Other) == eRoleTypes.Other)
                {
                    ctx += "Direct ";
                }
                // PapalModuleFlag outranks PapalRelevantFlag. For example,
                // SourceMatch|PapalRelevantFlag gives "Global Admin PAPAL relevant", and adding
                // PapalModuleFlag turns it into "Global Admin PAPAL=Yes".
                if ((_licType & eRoleTypes.PapalModuleFlag) == eRoleTypes.PapalModuleFlag)
                {
                    ctx += "PAPAL=Yes ";
                }
                else if ((_licType & eRoleTypes.PapalRelevantFlag) == eRoleTypes.PapalRelevantFlag)
                {
                    ctx += "PAPAL relevant ";
                }
                return ctx.Trim();
            }
        }

        /// <summary>
        /// Keeps or completes !
        /// </summary>
        public eRoleTypes SetType(eRoleTypes addFlag)
        {
            // Only ORs bits in, so flags set earlier are never cleared.
            _licType |= addFlag;
            return _licType;
        }

        public eRoleTypes RoleType { get; set; }

        [DataMember]
        public string RoleName { get; set; }

        [DataMember]
        public string RoleSource { get; set; }

        public bool HasPapalModuleName { get; set; }

        [DataMember]
        public bool PapalRelevant { get; set; }

        [DataMember]
        public string PapalModule { get; set; }

        [DataMember]
        public Guid RoleId { get; set; }

        /// <summary>
        /// This role's own modules are split on '~' only when HasPapalModuleName is set, while each
        /// PAPAL-relevant input role adds its PapalModule as one whole string. Empty entries are
        /// dropped and duplicates are removed by exact match, so own "A~B" plus inputs "B" and "C"
        /// gives "A~B~C". Changes this instance and returns it.
        /// </summary>
        public UserRole MergePapalModules(IEnumerable<UserRole> inRoles)
        {
            var knownPapalModules = new List<string>();
            if (HasPapalModuleName)
                knownPapalModules.AddRange((PapalModule ?? string.Empty).Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries));

            knownPapalModules.AddRange(inRoles.Where(i => i.PapalRelevant).Select(j => j.PapalModule));

            PapalModule = string.Join("~", knownPapalModules.Where(n => !string.IsNullOrEmpty(n)).Distinct());

            if (inRoles.Where(i => i.HasPapalModuleName).FirstOrDefault() != null)
                HasPapalModuleName = true;

            return this;
        }
    }

    public class UserRoleComparer : IEqualityComparer<UserRole>
    {
        public UserRoleComparer()
        {

        }
        /// <summary>
        /// Identity is RoleId only; name, source and modules are ignored, and both arguments must
        /// be non-null.
        /// </summary>
        public bool Equals(UserRole x, UserRole y)
        {
            return x.RoleId.Equals(y.RoleId);
        }

        public int GetHashCode(UserRole obj)
        {
            return obj.RoleId.GetHashCode();
        }
    }
}

using System;
using System.Collections.Generic;

namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// A named set of roles, keyed by id, shown under a division name. IncludeCountInHeader is a
    /// display flag.
    /// </summary>
    public class RoleGroup
    {
        public RoleGroup(string inDivName, string inGrpName, Dictionary<Guid, string> inData)
        {
            DivName = inDivName;
            GroupName = inGrpName;
            Data = inData;
        }

        public Dictionary<Guid, string> Data { get; set; }
        public string GroupName { get; set; }
        public string DivName { get; set; }
        public bool IncludeCountInHeader { get; set; }
        /// <summary>
        /// Roles hold no licence, so role groups are listed apart from the user groups.
        /// </summary>
        public bool NeverLicensed { get; set; } = true;
    }
}

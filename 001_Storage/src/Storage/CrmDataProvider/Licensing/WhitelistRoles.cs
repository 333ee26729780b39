/*
 * Data contract with one list of role GUID strings; the constructor starts it empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.CrmDataProvider.Licensing
{
    [DataContract]
    public class WhitelistRoles
    {
        public WhitelistRoles()
        {
            ByGuid = new List<string>();
        }

        [DataMember]
        public List<string> ByGuid { get; set; }
    }
}

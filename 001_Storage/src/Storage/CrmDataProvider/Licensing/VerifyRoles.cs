/*
 * Data contract holding role identifiers in two lists, one by GUID string and one by name; a newly
 * constructed instance starts with both lists empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.CrmDataProvider.Licensing
{
    [DataContract]
    public class VerifyRoles
    {
        public VerifyRoles()
        {
            ByGuid = new List<string>();
            ByName = new List<string>();
        }

        [DataMember]
        public List<string> ByGuid { get; set; }

        [DataMember]
        public List<string> ByName { get; set; }
    }
}

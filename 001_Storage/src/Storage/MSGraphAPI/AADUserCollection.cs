/*
 * Maps one page of a Graph user list reply to typed properties, read from a JSON string through an
 * explicit cast.
 */
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public  class AADUserCollection
    {
        #region Static
        private static DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(AADUserCollection));
        public static explicit operator AADUserCollection(string inJson) => (AADUserCollection)roSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        #endregion
        #region Properties
        [DataMember(Name = "@odata.context")]
        public string odatacontext { get; set; }
        [DataMember(Name = "@odata.nextLink")]
        public string NextLink { get; set; }
        /// <summary>
        /// Each element of the JSON "value" array becomes an AADUser through that class's data
        /// contract.
        /// </summary>
        [DataMember(Name = "value")]
        public List<AADUser> AADUsers { get; set; }
        #endregion

    }
}

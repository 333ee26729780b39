/*
 * Maps one user JSON object to typed properties through a DataContract, and turns a JSON string
 * into an AADUser through an explicit cast.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class AADUser
    {
        #region Static
        private static DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(AADUser));
        /// <summary>
        /// Encodes the string as UTF-8 and reads it through the shared serializer. A null string
        /// throws, and malformed JSON makes ReadObject throw.
        /// </summary>
        public static explicit operator AADUser(string inJson) => (AADUser)roSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        #endregion
        #region Properties
        [DataMember]
        public string odatacontext { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public List<Object> businessPhones { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string givenName { get; set; }
        [DataMember]
        public Object jobTitle { get; set; }
        [DataMember]
        public string mail { get; set; }
        [DataMember]
        public Object mobilePhone { get; set; }
        [DataMember]
        public Object officeLocation { get; set; }
        [DataMember]
        public Object preferredLanguage { get; set; }
        [DataMember]
        public string surname { get; set; }
        [DataMember]
        public string userPrincipalName { get; set; }
        /// <summary>
        /// DataContractJsonSerializer creates objects without running initializers, so a
        /// deserialized user whose JSON lacks this key gets false. The default of true applies only
        /// to users built with new.
        /// </summary>
        [DataMember]
        public bool IsTeamMember { get; set; } = true;
        [DataMember]
        public string TeamMemberReason { get; set; }
        [DataMember]
        public List<AssignedLicense> assignedLicenses { get; set; }
        #endregion
    }
}

/*
 * Maps three HTTP header names that contain hyphens onto property names through DataMember Name,
 * so the JSON keys match exactly.
 */
using System;
using System.Runtime.Serialization;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class Headers
    {
        public Headers() { }

        [DataMember(Name = "Cache-Control")]
        public string CacheControl { get; set; }
        [DataMember(Name = "OData-Version")]
        public string ODataVersion { get; set; }
        [DataMember(Name = "Content-Type")]
        public string ContentType { get; set; }
    }
}

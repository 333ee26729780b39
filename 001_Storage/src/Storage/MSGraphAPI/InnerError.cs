/*
 * Carries a date and a request id, the latter read from the hyphenated "request-id" key.
 */
using System;
using System.Runtime.Serialization;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class InnerError
    {
        public InnerError() { }

        [DataMember]
        public DateTime date { get; set; }
        [DataMember(Name = "request-id")]
        public string requestId { get; set; }
    }
}

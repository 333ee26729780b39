/*
 * Holds the code and message pair nested inside the error reply that JSONGraphError reads.
 */
using System.Runtime.Serialization;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class Error
    {
        public Error(){}
        [DataMember]
        public string code { get; set; }
        [DataMember]
        public string message { get; set; }
    }
}

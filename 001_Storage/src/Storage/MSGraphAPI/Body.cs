/*
 * Describes one response body: a context string, the items of the "value" array read as T, and an
 * error object for failed replies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class Body<T>
    {
        public Body() { }

        [DataMember(Name = "@odata.context")]
        public string odatacontext { get; set; }

        [DataMember(Name = "value")]
        public List<T> ResponseContent { get; set; }

        [DataMember(Name = "error")]
        public JSONBatchError error { get; set; }
    }
}

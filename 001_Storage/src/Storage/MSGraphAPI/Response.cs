/*
 * Generic serializable response holding an id, a status code, headers and a typed body.
 */
using System.Runtime.Serialization;
namespace Storage.MSGraphAPI
{
    [DataContract]
    public class Response<T>
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public int status { get; set; }
        [DataMember]
        public Headers headers { get; set; }
        [DataMember]
        public Body<T> body { get; set; }
    }
}

/*
 * Parses a batch reply, whose responses array holds one Response<T> per sub-request, through an
 * explicit string cast. The serializer field is static in a generic class, so each closed type,
 * such as BatchResponse<Body<X>>, builds and keeps its own serializer.
 */
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Storage.MSGraphAPI
{
    [DataContract]
    public class BatchResponse<T>
    {
        public BatchResponse() { }

        [DataMember]
        public List<Response<T>> responses { get; set; }

        private static DataContractJsonSerializer roSerializer
        = new DataContractJsonSerializer(typeof(BatchResponse<T>));

        public static explicit operator BatchResponse<T>(string inJson)
        {
            return (BatchResponse<T>)roSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }
    }
}

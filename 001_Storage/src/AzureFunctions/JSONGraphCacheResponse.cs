/*
 * Parses a JSON text into a response carrying tenantid, link and error fields through an explicit
 * string cast, using one shared DataContractJsonSerializer that reads the UTF-8 bytes of the
 * input; fields absent from the JSON stay null.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AzureFunctions
{
    [DataContractAttribute]
    public class JSONGraphCacheResponse
    { 
        static DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(JSONGraphCacheResponse));
        public static explicit operator JSONGraphCacheResponse(string inJson)
        {
          return  (JSONGraphCacheResponse)roSerializer.ReadObject(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }

        [DataMemberAttribute]
        public string tenantid { get; set; }

        [DataMemberAttribute]
        public string link { get; set; }

        [DataMemberAttribute]
        public string error { get; set; }

    }
}

/*
 * Probes a reply for an error_description field. The explicit cast returns null instead of
 * throwing when the text cannot be parsed as this type, so callers test the result for null.
 */
using System.Text;

namespace Storage.MSGraphAPI
{
    public class JSONGenericError
    {
        private string _errDesc;
        public JSONGenericError() { }

        public string error_description
        { get { return _errDesc; } set { _errDesc = value; } }

        private static System.Runtime.Serialization.Json.DataContractJsonSerializer roSerializer
        = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONGenericError));

        public static explicit operator JSONGenericError(string inJson)
        {
            // Stays null when decoding fails for any reason, including a null input, whose
            // GetBytes call throws inside the try.
            JSONGenericError result = null;
            try
            {
                result = (JSONGenericError)roSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));
            }
            catch
            {
                // not right object; eat the error
            }
            return result;
        }
    }
}

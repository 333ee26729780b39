/*
 * Wraps a nested Error with a code and message. Its explicit cast returns null instead of throwing
 * whenever decoding fails, including for a null input, because the catch takes every exception.
 */
using System.Text;

namespace Storage.MSGraphAPI
{
    public class JSONGraphError
    {
        private Error _error;

        public JSONGraphError() { }

        public Error error
        { get { return _error; } set { _error = value; } }

        private static System.Runtime.Serialization.Json.DataContractJsonSerializer roSerializer
        = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONGraphError));

        public static explicit operator JSONGraphError(string inJson)
        {
            JSONGraphError result = null;
            try
            {
                result = (JSONGraphError)roSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));
            }
            catch
            {
                // not right object discard it
            }

            return result;
        }
    }
}

/*
 * Holds the fields of a token response, filled from JSON by the explicit string cast through one
 * shared DataContractJsonSerializer. Each expiry and validity value is kept as the raw string it
 * arrives as, and is never parsed into a number or date here. CreatedOn is a separate local
 * timestamp, set by the constructor.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Storage.MSGraphAPI
{
    public class AuthenticationResult
    {
        private string _token_type;
        private string _expires_in;
        private string _ext_expires_in;
        private string _expires_on;
        private string _not_before;
        private string _resource;
        private string _access_token;
        private DateTime _createdOn;

        public AuthenticationResult()
        {
            // Uses UtcNow, so any age check against CreatedOn must compare it with UTC times too.
            CreatedOn = DateTime.UtcNow;
        }
        private static DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(AuthenticationResult));

        public static explicit operator AuthenticationResult(string inJson)
        {
            // Encodes the input as UTF-8 and parses it. Unlike the error casts in this namespace,
            // it catches nothing, so malformed JSON makes ReadObject throw to the caller.
            return (AuthenticationResult)roSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }

        [DataMember]
        public string token_type { get { return _token_type; } set { _token_type = value; } }
        [DataMember]
        public string expires_in { get { return _expires_in; } set { _expires_in = value; } }
        [DataMember]
        public string ext_expires_in { get { return _ext_expires_in; } set { _ext_expires_in = value; } }
        [DataMember]
        public string expires_on { get { return _expires_on; } set { _expires_on = value; } }
        [DataMember]
        public string not_before { get { return _not_before; } set { _not_before = value; } }
        [DataMember]
        public string resource { get { return _resource; } set { _resource = value; } }
        [DataMember]
        public string access_token { get { return _access_token; } set { _access_token = value; } }
        public DateTime CreatedOn
        {
            get {
                return _createdOn;
            }
            set
            {
                _createdOn = value;
            }
        }
    }
}

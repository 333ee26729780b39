/*
 * Declares a connection loader, the result type it would return and an exception type.
 * LoadConnection hands back no AdalGraph, so callers must check for null before reading
 * AuthenticationResult. A directly constructed AdalGraph returns itself as its
 * AuthenticationResult, so a chain such as AuthenticationResult.AccessToken still ends in null.
 */
using System;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace Storage.CrmDataProvider.ADAL.Server2Server
{
    /// <summary>
    /// Placeholder sign-in class: LoadConnection always returns null whatever the input.
    /// </summary>
    public class AdalCore
    {
        public AdalCore()
        {
        }

        /// <summary>
        /// inData is never read, so any string, including null or empty, gives the same result.
        /// </summary>
        public static AdalGraph LoadConnection(string inData)
        {
            AdalGraph que = null;
            return que;
        }
    }

    public class AdalGraph
    {
        public AdalGraph()
        {
        }
        /// <summary>
        /// Returns this same instance, and AccessToken is always null.
        /// </summary>
        public AdalGraph AuthenticationResult
        {
            get
            {
                return this;
            }
        }

        public string AccessToken
        {
            get
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Adds no fields of its own; only the message and any inner exception are carried.
    /// </summary>
    public class AdalLogonEnforcedException : Exception
    {
        public AdalLogonEnforcedException() { }

        public AdalLogonEnforcedException(string message) : base(message) { }

        public AdalLogonEnforcedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

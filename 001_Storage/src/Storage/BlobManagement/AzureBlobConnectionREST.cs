using System;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
namespace Storage.BlobManagement
{
    /// <summary>
    /// Wraps the blob service REST interface. A SAS query held in ABSSasKey is appended to every URL;
    /// an account key instead goes into no URL and signs each request with a Shared Key
    /// Authorization header.
    /// </summary>
    public class AzureBlobConnectionREST
    {
        public event TraceDelegate OnTrace;
        public string LastExceptionText { get; set; }
        const string StorageServiceVersionHeader = "2017-04-17";
        /// <summary>
        /// Raises OnTrace only when a handler is attached, so tracing costs nothing when no one
        /// listens.
        /// </summary>
        protected void Trace(string inMethod, string inMessage)
        {
            if (OnTrace != null)
            {
                OnTrace(inMethod, inMessage);
            }
        }
        /// <summary>
        /// SharedAccessSignature aka SAS URL
        /// </summary>
        /// <param name="inSASUri">SAS URI of the container</param>
        public AzureBlobConnectionREST(Uri inSASUri)
        {
            // Any failure while picking the URI apart, such as an empty path or a missing dot in
            // the host, surfaces as one ArgumentException.
            try
            {
                SetAccountName(inSASUri.GetLeftPart(UriPartial.Authority).Split('.').First().Substring(inSASUri.GetLeftPart(UriPartial.Scheme).Length));
                // Segments[0] is "/", so the container is the first real path segment and keeps
                // any trailing slash, as in "box/" for "/box/file".
                ABSDefaultContainer = inSASUri.Segments.Skip(1).First();
                // The query string, including its leading '?', becomes the key that is appended to
                // every request.
                SetSasKey(inSASUri.Query);
            }
            catch
            {
                throw new ArgumentException("Invalid SharedAccessSignature URI");
            }
        }
        /// <summary>
        /// Construction using account credentials
        /// </summary>
        /// <param name="inABSAccountName">Azure Blob Storage account name</param>
        /// <param name="inABSAccountKey">Azure Blob Storage account key</param>
        public AzureBlobConnectionREST(string inABSAccountName, string inABSAccountKey)
            : this(inABSAccountName, inABSAccountKey, null)
        {
            // Nothing to implement here
        }
        /// <summary>
        /// Construction using account credentials and default container
        /// </summary>
        /// <param name="inABSAccountName">Azure Blob Storage account name</param>
        /// <param name="inABSAccountKey">Azure Blob Storage account key</param>
        /// <param name="inABSDefaultContainer">Azure Blob Storage default container</param>
        public AzureBlobConnectionREST(string inABSAccountName, string inABSAccountKey, string inABSDefaultContainer)
        {
            SetAccountName(inABSAccountName);
            // The account key is kept apart from the SAS query: it signs requests (SignRequest) and
            // is never appended to a URL.
            ABSAccountKey = inABSAccountKey;
            ABSDefaultContainer = inABSDefaultContainer;
        }

        public string EndPoint
        {
            get { return string.Format("https://{0}.blob.core.windows.net/", ABSAccountName); }
        }

        protected bool IsTableStorage
        {
            get;
            set;
        }

        public string ABSSasKey { get; private set; }

        private string ABSAccountKey { get; set; }

        internal void SetSasKey(string sasKey)
        {
            ABSSasKey = sasKey;
        }

        public string ABSAccountName { get; private set; }

        internal void SetAccountName(string accountName)
        {
            ABSAccountName = accountName;
        }

        public string ABSDefaultContainer { get; set; }

        // Create REST API endpoint for Azure Blob Storage
        public string ApiEndPoint(string resource)
        {
            // With an account key the URL carries no key; the request is signed instead.
            if (ABSAccountKey != null)
            {
                return EndPoint + resource;
            }
            // Throws IndexOutOfRangeException when the SAS key is empty and NullReferenceException
            // when it is null.
            var endPointFormatted = ABSSasKey;
            if(endPointFormatted[0] != '?')
            {
                endPointFormatted = '?' + endPointFormatted;
            }

            // When the resource already has a query, the key's '?' becomes '&' so the URL keeps a
            // single '?'. Every '?' in the key is replaced, not only the first.
            if ((resource ?? string.Empty).Contains('?'))
            {
                return EndPoint + resource + endPointFormatted.Replace('?', '&');
            }
            else
            {
                return EndPoint + resource + endPointFormatted;
            }
        }

        /// <summary>
        /// The body is cast to string, so any object that is not a string throws
        /// InvalidCastException. ifMatch and md5 are accepted but never applied.
        /// </summary>
        public HttpWebRequest CreateRestRequestStringBuilder(string method, string resource, object requestBody, SortedList<string, string> headers = null, string ifMatch = "", string md5 = "")
        {
            Trace("CreateRestRequestStringBuilder", "Request url=" + EndPoint + resource);

            HttpWebRequest request = WebRequest.Create(ApiEndPoint(resource)) as HttpWebRequest;

            if (request != null)
            {
                request.Method = method;
                // The date uses RFC 1123 format ("r") with the invariant culture, so the header
                // text does not depend on the machine locale.
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", StorageServiceVersionHeader);

                if (IsTableStorage)
                {
                    // table storage does not currently validate md5 or use content-type == "text/plain; charset=utf-8"
                    request.ContentType = "application/json";
                    request.Headers.Add("Accept-Charset", "UTF-8");
                    request.Headers.Add("DataServiceVersion", "UTF-8");
                }

                // Headers.Add throws for restricted headers such as Content-Type or
                // Content-Length, so those cannot be passed through this list.
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }



                // The body is written here, so every header must be set before this point; after
                // GetRequestStream is called, the headers can no longer change.
                if (requestBody != null)
                {
                    Trace("CreateRestRequestStringBuilder", "Serializing content....");
                    // Any request with a body is marked as a block blob upload, whatever the
                    // method.
                    request.Headers.Add("x-ms-blob-type", "BlockBlob");

                    byte[] bytes = Encoding.UTF8.GetBytes((string)requestBody);
                    SignRequest(request, bytes.Length);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    Trace("CreateRestRequestStringBuilder", "Serializing content - done; content length=" + bytes.Length + " bytes");
                }
                else
                {
                    SignRequest(request, 0);
                }

                Trace("CreateRestRequestStringBuilder", "done");
                return request;
            }
            else
            {
                Trace("CreateRestRequestStringBuilder", "failed");
                return null;
            }
        }

        /// <summary>
        /// blockID is appended to the query with '&amp;' (with '?' when the URL has no query, as
        /// with an account key), so it must be a ready query fragment such as
        /// "comp=block&amp;blockid=..."; a leading '&amp;' is not doubled.
        /// </summary>
        public HttpWebRequest CreateRestRequestStringBuilder(string method, string resource, MemoryStream requestBody, SortedList<string, string> headers = null, string ifMatch = "", string md5 = "", string blockID = "")
        {
            Trace("CreateRestRequestStringBuilder", "Request url=" + EndPoint + resource);

            HttpWebRequest request;

            var reqEndpointurl = ApiEndPoint(resource);
            if (!string.IsNullOrWhiteSpace(blockID))
            {
                reqEndpointurl += (reqEndpointurl.Contains('?') ? "&" : "?") + blockID.TrimStart('&');
            }
            request = WebRequest.Create(reqEndpointurl) as HttpWebRequest;

            if (request != null)
            {
                request.Method = method;
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", StorageServiceVersionHeader);

                if (IsTableStorage)
                {
                    // table storage does not currently validate md5 or use content-type == "text/plain; charset=utf-8"
                    request.ContentType = "application/json";
                    request.Headers.Add("Accept-Charset", "UTF-8");
                    request.Headers.Add("DataServiceVersion", "UTF-8");
                }

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }



                if (requestBody != null)
                {
                    Trace("CreateRestRequestStringBuilder", "Serializing content....");
                    request.Headers.Add("x-ms-blob-type", "BlockBlob");

                    // ToArray copies the whole stream whatever its Position, so the complete
                    // buffer is sent.
                    byte[] bytes = requestBody.ToArray();
                    SignRequest(request, bytes.Length);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    Trace("CreateRestRequestStringBuilder", "Serializing content - done; content length=" + bytes.Length + " bytes");
                }
                else
                {
                    SignRequest(request, 0);
                }

                Trace("CreateRestRequestStringBuilder", "done");
                return request;
            }
            else
            {
                Trace("CreateRestRequestStringBuilder", "failed");
                return null;
            }
        }

        /*
        Create payload (request string) by StringBuilder based requestBody for REST methods.
        requestBody is StringBuilder. Compatible with Storage Service. Example to use in projects where performance is key.
        */

        public HttpWebRequest CreateRestRequestStringBuilder(string method, string resource, StringBuilder requestBody,
            SortedList<string, string> headers = null, string ifMatch = "", string md5 = "")
        {
            Trace("CreateRestRequestStringBuilder", "Request url=" + EndPoint + resource);

            HttpWebRequest request = WebRequest.Create(ApiEndPoint(resource)) as HttpWebRequest;

            if (request != null)
            {
                request.Method = method;
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", StorageServiceVersionHeader);

                if (IsTableStorage)
                {
                    // table storage does not currently validate md5 or use content-type == "text/plain; charset=utf-8"
                    request.ContentType = "application/json";
                    request.Headers.Add("Accept-Charset", "UTF-8");
                    request.Headers.Add("DataServiceVersion", "UTF-8");
                }

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }


                if (requestBody != null)
                {
                    Trace("CreateRestRequestStringBuilder", "Serializing content....");
                    request.Headers.Add("x-ms-blob-type", "BlockBlob");

                    byte[] bytes = Encoding.UTF8.GetBytes(requestBody.ToString());
                    SignRequest(request, bytes.Length);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    Trace("CreateRestRequestStringBuilder", "Serializing content - done; content length=" + bytes.Length + " bytes");
                }
                else
                {
                    SignRequest(request, 0);
                }

                Trace("CreateRestRequestStringBuilder", "done");
                return request;
            }
            else
            {
                Trace("CreateRestRequestStringBuilder", "failed");
                return null;
            }
        }

        /// <summary>
        /// Create REST API web request
        /// </summary>
        /// <param name="method">"GET", "PUT" or "DELETE"</param>
        /// <param name="resource">Container, Blob etc</param>
        /// <param name="requestBody">Payload (request string) for REST method</param>
        /// <param name="headers">Sorted</param>
        /// <returns>web request, null if unsuccessful</returns>
        public HttpWebRequest CreateRestRequest(string method, string resource, string requestBody = null, SortedList<string, string> headers = null, string ifMatch = "", string md5 = "")
        {
            string endPoint = ApiEndPoint(resource);

            // The trace shows the URL without the key appended.
            Trace("CreateRestRequestStringBuilder", "Request url=" + EndPoint + resource);

            HttpWebRequest request = WebRequest.Create(endPoint) as HttpWebRequest;

            if (request != null)
            {
                request.Method = method;
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", StorageServiceVersionHeader);

                if (IsTableStorage)
                {
                    // table storage does not currently validate md5 or use content-type == "text/plain; charset=utf-8"
                    request.ContentType = "application/json";
                    request.Headers.Add("Accept-Charset", "UTF-8");
                    request.Headers.Add("DataServiceVersion", "UTF-8");
                }

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }

                if (!String.IsNullOrEmpty(requestBody))
                {
                    Trace("CreateRestRequestStringBuilder", "Serializing content....");
                    request.Headers.Add("x-ms-blob-type", "BlockBlob");

                    byte[] bytes = Convert.FromBase64String(requestBody);
                    SignRequest(request, bytes.Length);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    Trace("CreateRestRequestStringBuilder", "Serializing content - done; content length=" + bytes.Length + " bytes");
                }
                else
                {
                    SignRequest(request, 0);
                }

                Trace("CreateRestRequestStringBuilder", "done");
                return request;
            }
            else
            {
                Trace("CreateRestRequestStringBuilder", "failed");
                return null;
            }
        }

        /// <summary>
        /// Create signature version for CanonicalizedHeaders for authorization header.
        /// </summary>
        /// <param name="request">REST API request</param>
        /// <returns>Returns CanonicalizedHeaders for authorization header</returns>
        public string GetCanonicalizedHeaders(HttpWebRequest request)
        {
            List<string> headerNameList = new List<string>();
            var sb = new StringBuilder();

            foreach (string headerName in request.Headers.Keys)
            {
                // Names are lowercased before comparing, so "X-MS-Date" still counts.
                if (headerName.ToLowerInvariant().StartsWith("x-ms-", StringComparison.Ordinal))
                {
                    headerNameList.Add(headerName.ToLowerInvariant());
                }
            }

            headerNameList.Sort();

            foreach (string headerName in headerNameList)
            {
                var builder = new StringBuilder(headerName);
                var separator = ":";

                // The lookup uses the lowercased name; NameValueCollection is case-insensitive, so
                // the original header is still found.
                foreach (string headerValue in GetHeaderValues(request.Headers, headerName))
                {
                    builder.Append(separator);
                    builder.Append(headerValue.Replace("\r\n", string.Empty));
                    separator = ",";
                }

                sb.Append(builder);
                sb.Append("\n");

            }
            return sb.ToString();
        }

        /// <summary>
        /// Create signature version for CanonicalizedResource for authorization header.
        /// </summary>
        /// <param name="address">Request URI</param>
        /// <param name="accountName">Azure storage account</param>
        /// <returns>Returns CanonicalizedResource for authorization header</returns>
        public string GetCanonicalizedResource(Uri address, string accountName)
        {
            var sb = new StringBuilder();
            var resource = new StringBuilder("/");
            resource.Append(accountName);
            resource.Append(address.AbsolutePath);
            sb.Append(resource);

            var values = new NameValueCollection();

            // For table storage, query parameters are left out entirely.
            if (!IsTableStorage)
            {
                // Values from the Request URI
                // In blob service only - append the values for comp, maxresults, marker, prefix, and timeout, if present.
                var queryValues = address.ParseQueryString();

                foreach (string str in queryValues.Keys)
                {
                    var list = new List<string>(queryValues.GetValues(str));
                    list.Sort();
                    var valueBuilder = new StringBuilder();
                    foreach (object value in list)
                    {
                        valueBuilder.Append((valueBuilder.Length > 0) ? "," : String.Empty);
                        valueBuilder.Append(value);
                    }
                    // A parameter without a name has a null key and is kept as null instead of
                    // being lowercased.
                    values.Add((str == null) ? str : str.ToLowerInvariant(), valueBuilder.ToString().Trim(','));
                }
            }

            var keys = new List<string>(values.AllKeys);
            keys.Sort();

            foreach (string key in keys)
            {
                var builder = new StringBuilder();
                builder.Append(key);
                builder.Append(':');
                builder.Append(values[key]);
                sb.Append('\n');
                sb.Append(builder);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Retrieves header values
        /// </summary>
        /// <param name="headers">Request headers</param>
        /// <param name="headerName">Header key is looking for</param>
        /// <returns>Headers value</returns>
        public List<string> GetHeaderValues(NameValueCollection headers, string headerName)
        {
            var list = new List<string>();
            string[] values = headers.GetValues(headerName);
            if (values != null)
            {
                foreach (string str in values)
                {
                    // TrimStart(null) removes only leading whitespace.
                    list.Add(str.TrimStart(null));
                }
            }
            return list;
        }

        /// <summary>
        /// With an account key, adds the Shared Key Authorization header: the HMAC-SHA256, keyed
        /// with the decoded account key, of the verb, the standard headers, the x-ms- headers and
        /// the resource. Runs after the last header is set and before the body is written.
        /// </summary>
        /// <param name="request">REST API request</param>
        /// <param name="contentLength">Length of the body that will be written, 0 for none</param>
        protected void SignRequest(HttpWebRequest request, long contentLength)
        {
            if (ABSAccountKey == null)
            {
                return;
            }
            WebHeaderCollection h = request.Headers;
            string stringToSign = string.Join("\n", request.Method, h["Content-Encoding"], h["Content-Language"], contentLength > 0 ? contentLength.ToString() : string.Empty, h["Content-MD5"], h["Content-Type"], h["Date"], h["If-Modified-Since"], h["If-Match"], h["If-None-Match"], h["If-Unmodified-Since"], h["Range"])
                + "\n" + GetCanonicalizedHeaders(request) + GetCanonicalizedResource(request.RequestUri, ABSAccountName);
            using (HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(ABSAccountKey)))
            {
                h.Add("Authorization", "SharedKey " + ABSAccountName + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign))));
            }
        }

        public delegate void RetryDelegate();
        public delegate T RetryDelegate<out T>();

        public static T Retry<T>(RetryDelegate<T> del)
        {
            return Retry(del, 3, 200);
        }

        /// <summary>
        /// Runs the delegate up to numberOfRetries + 1 times; with the default of 3 there are 4
        /// attempts and 3 pauses of 200 ms. The last failure is rethrown with its stack trace kept.
        /// </summary>
        public static T Retry<T>(RetryDelegate<T> retryDelegate, int numberOfRetries, int msPause)
        {
            T result;
            int i = 0;
            while (true)
            {
                try
                {
                    // Counting before the call means i equals the number of attempts made when the
                    // catch checks it.
                    ++i;
                    result = retryDelegate();
                }

                catch (Exception)
                {
                    if (i > numberOfRetries)
                    {
                        throw;
                    }

                    if (msPause > 0)
                        System.Threading.Thread.Sleep(msPause);

                    continue;
                }

                break;
            }

            return result;
        }


        public static bool Retry(RetryDelegate retryDelegate)
        {
            return Retry(retryDelegate, 3, 200);
        }
        /// <summary>
        /// Returns true on success and never returns false; a final failure throws instead.
        /// </summary>
        public static bool Retry(RetryDelegate retryDelegate, int numberOfRetries, int msPause)
        {
            bool result;
            int i = 0;
            while (true)
            {
                try
                {
                    ++i;
                    retryDelegate();
                    result = true;
                }
                catch (Exception)
                {
                    if (i > numberOfRetries)
                    {
                        throw;
                    }

                    if (msPause > 0)
                        System.Threading.Thread.Sleep(msPause);

                    continue;
                }

                break;
            }
            return result;
        }

        /// <summary>
        /// REST API connection tracing
        /// </summary>
        /// <param name="inMethod">Function name</param>
        /// <param name="inMessage">Message</param>
        public delegate void TraceDelegate(string inMethod, string inMessage);
    }
}

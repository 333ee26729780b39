/*
 * Works with a per-tenant team-member cache at two remote points. BuildCache calls a web endpoint
 * whose URL is formatted from the tenant id and a fire-and-forget flag. GetCache reads a stored
 * blob named after the tenant id through a shared ABSRestManager. On failure, BuildCache both
 * rethrows and fills errMessage, so a caller that catches the exception can still read the failure
 * text.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using Storage.BlobManagement;
using AzureFunctions;

namespace Storage.MSGraphAPI
{
    public class AzureAsyncTeamMemberCacheInterop
    {
        public AzureAsyncTeamMemberCacheInterop() { }

        /// <summary>
        /// The base Uri and the blob client are static, built once on first use of the class and
        /// shared by all calls.
        /// </summary>
        private static readonly Uri oUri = new Uri(StringResources.GetString(-1797639718));
        private static readonly ABSRestManager roAbsRest = new ABSRestManager(oUri);

        public static JSONGraphCacheResponse BuildCache(Guid inTenantId, bool inFireAndForget, out string errMessage)
        {
            errMessage = string.Empty;
            try
            {
                WebClient oClient = new WebClient();
                // Casts the downloaded text to JSONGraphCacheResponse. A reply that parses but has
                // a non-blank error field is turned into an exception, and the general catch below
                // copies that text into errMessage.
                JSONGraphCacheResponse oResponse = (JSONGraphCacheResponse)oClient.DownloadString(string.Format(StringResources.GetString(-1797636583), inTenantId.ToString(StringResources.GetString(-1797607242)), inFireAndForget, StringResources.GetString(-1797636437)));
                if (!string.IsNullOrWhiteSpace(oResponse.error))
                {
                    throw new Exception(oResponse.error);
                }
                return oResponse;
            }
            catch (WebException WebEx)
            {
                // For HTTP failures, the body of the failing response is read into errMessage
                // before the same exception is rethrown. When there is no response, errMessage
                // stays empty.
                using (WebResponse oResponse = WebEx.Response)
                {
                    if (oResponse != null)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)oResponse;
                        using (Stream data = oResponse.GetResponseStream())
                        using (StreamReader reader = new StreamReader(data))
                        {
                            errMessage = reader.ReadToEnd();
                        }
                    }
                }
                throw;
            }
            catch (Exception e)
            {
                errMessage = e?.Message ?? StringResources.GetString(-1797636246);
                throw;
            }
        }

        public static AzureFunctions.AFTeamMemberCacheItem GetCache(Guid inTenantId)
        {
            try
            {
                // The blob name is the tenant id in a resource-defined format plus a fixed suffix.
                // Its bytes are wrapped in a MemoryStream and passed to
                // AFTeamMemberCacheItem.Load.
                return AzureFunctions.AFTeamMemberCacheItem.Load(new MemoryStream(roAbsRest.GetBlob(inTenantId.ToString(StringResources.GetString(-1797609585)) + StringResources.GetString(-1797636266))), true);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}

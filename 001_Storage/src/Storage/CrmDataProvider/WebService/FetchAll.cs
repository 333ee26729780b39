using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
namespace Storage.CrmDataProvider.WebService
{
    public class FetchAll
    {
        /// <summary>
        /// ThreadStatic keeps a separate flag per thread. The initializer runs only on the first
        /// thread, so other threads start from the default false.
        /// </summary>
        [ThreadStatic]
        public static bool FetchXML_FetchAllRecords = false;

        /// <summary>
        /// if FetchResultHasMoreRecords informs that are more records to query, it returns true, total count of recordsand paging cookie
        /// otherwise, it returns false  and null
        /// </summary>
        /// <param name="resp">response from execute fetch </param>
        /// <returns></returns>
        public static Tuple<bool, int, string> FetchResultHasMoreRecords(ExecuteFetchResponse resp)
        {
            return FetchResultHasMoreRecords(resp.FetchXmlResult);
        }

        /// <summary>
        /// if FetchResultHasMoreRecords informs that are more records to query, it returns true, total count of recordsand paging cookie
        /// otherwise it returns false  and null
        /// </summary>
        /// <param name="FetchXmlResult">response from execute fetch </param>
        /// <returns></returns>
        public static Tuple<bool, int, string> FetchResultHasMoreRecords(String FetchXmlResult)
        {
            // Any parse failure, such as a missing more-records or page attribute, drops to the
            // false, -1, null result below.
            try
            {
                //fix of crm2011 unable to parse xmls with header <?xml version="1.0" encoding="utf-8"?>
                string tmp = FetchXmlResult.Substring(0, FetchXmlResult.IndexOf('>') + 1);
                // Only the opening root tag is parsed. The tag is closed here so it becomes a
                // document that can be loaded without reading the records.
                if (!tmp.EndsWith(StringResources.GetString(-1797639833)))
                    tmp += StringResources.GetString(-1797639828);
                XmlDocument doc1 = new XmlDocument();
                doc1.LoadXml(tmp);
                if (doc1.FirstChild.Attributes["more-records"].Value == "1")
                {
                    string PagingCookie = doc1.FirstChild.Attributes["paging-cookie"].Value;
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml(PagingCookie);
                    // The page number comes from the paging cookie, not from the fetch, and must
                    // be an integer.
                    int counter = int.Parse(doc2.FirstChild.Attributes["page"].Value);
                    return new Tuple<bool, int, string>(true, counter, doc2.OuterXml); ;
                }
            }
            catch { }
            return new Tuple<bool, int, string>(false, -1, null);
        }

        public static Tuple<bool, int, string> FetchResultHasMoreRecords(EntityCollection resp)
        {
            try
            {
                // Unlike the string overload, the cookie is returned exactly as the service sent
                // it, without being loaded and written again.
                if (resp.MoreRecords)
                {
                    string PagingCookie = resp.PagingCookie;
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml(PagingCookie);
                    int counter = int.Parse(doc2.FirstChild.Attributes["page"].Value);
                    return new Tuple<bool, int, string>(true, counter, resp.PagingCookie); ;
                }
            }
            catch { }
            return new Tuple<bool, int, string>(false, -1, null);
        }

        /// <summary>
        /// single action for all handlers
        /// call addressed action first, then check for <more-records 1 - and build next fetch, execute again and copy result without header and footer
        /// </summary>
        /// <param name="request">fetch query</param>
        /// <param name="handler">action to get results</param>
        /// <param name="supressPagingCookie">supresses paging cookie in query</param>
        /// <returns></returns>
        public static EntityCollection HandleFetchPaging(FetchExpression request, Func<QueryBase, EntityCollection> handler, bool supressPagingCookie = false)
        {
            // The first page is always fetched. If paging fails later, the records already
            // collected are still returned.
            EntityCollection ret = handler(request);
            try
            {
                var hasMore = FetchResultHasMoreRecords(ret);
                if (!hasMore.Item1)
                    return ret;
                // Only the opening fetch tag is rewritten on each pass; the rest of the query text
                // is kept as it was.
                string fx = request.Query;

                while (hasMore.Item1)
                {
                    //fix of crm2011 unable to parse xmls with header <?xml version="1.0" encoding="utf-8"?>
                    string tmp = fx.Substring(0, fx.IndexOf('>') + 1);
                    // Used to splice the rewritten opening tag back onto the original body of the
                    // query.
                    var prefixLength = tmp.Length;
                    tmp += "</fetch>";
                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(tmp);
                    if (doc1.FirstChild.Attributes["paging-cookie"] == null)
                    {
                        // With supressPagingCookie set, paging relies on the page number alone,
                        // and any existing cookie attribute is removed.
                        if (!supressPagingCookie)
                            doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("paging-cookie"));
                    }
                    else
                    {
                        if (supressPagingCookie)
                            doc1.FirstChild.Attributes.Remove(doc1.FirstChild.Attributes["paging-cookie"]);
                    }
                    int counter = hasMore.Item2;
                    // A page number already in the query takes priority over the one in the
                    // cookie. The next request then asks for that page plus one.
                    if (doc1.FirstChild.Attributes["page"] == null)
                        doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("page"));
                    else
                        counter = int.Parse(doc1.FirstChild.Attributes["page"].Value);

                    if (!supressPagingCookie)
                        doc1.FirstChild.Attributes["paging-cookie"].Value = hasMore.Item3;
                    doc1.FirstChild.Attributes["page"].Value = (counter + 1).ToString();
                    string tmp2 = doc1.OuterXml;
                    // Removes the 8 characters of the "</fetch>" appended above, so only the
                    // rewritten opening tag goes in front of the original body.
                    fx = tmp2.Substring(0, tmp2.Length - 8) + fx.Substring(prefixLength);
                    // The caller's request object is changed in place and keeps the query for the
                    // last page fetched.
                    request.Query = fx;
                    var r = handler(request);
                    // Each page is added to the first response, so ret grows to hold every record.
                    ret.Entities.AddRange(r.Entities);
                    hasMore = FetchResultHasMoreRecords(r);
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// single action for all handlers
        /// call addressed action first, then check for <more-records 1 - and build next fetch, execute again and copy result without header and footer
        /// </summary>
        /// <param name="request">fetch query</param>
        /// <param name="handler">action to get results</param>
        /// <returns></returns>
        public static ExecuteFetchResponse HandleFetchPaging(ExecuteFetchRequest request, Func<OrganizationRequest, OrganizationResponse> handler)
        {
            ExecuteFetchResponse ret = (ExecuteFetchResponse)handler(request);
            try
            {
                var hasMore = FetchResultHasMoreRecords(ret);
                if (!hasMore.Item1)
                    return ret;
                string fx = request.FetchXml;
                StringBuilder sb = new StringBuilder();
                // Takes the first page without its 12-character closing tag, so later pages can be
                // appended inside the same root element.
                sb.Append(ret.FetchXmlResult, 0, ret.FetchXmlResult.Length - 12);

                while (hasMore.Item1)
                {
                    //fix of crm2011 unable to parse xmls with header <?xml version="1.0" encoding="utf-8"?>
                    string tmp = fx.Substring(0, fx.IndexOf('>') + 1);
                    var prefixLength = tmp.Length;
                    tmp += "</fetch>";
                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(tmp);
                    if (doc1.FirstChild.Attributes["paging-cookie"] == null)
                        doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("paging-cookie"));
                    int counter = hasMore.Item2;
                    if (doc1.FirstChild.Attributes["page"] == null)
                        doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("page"));
                    else
                        counter = int.Parse(doc1.FirstChild.Attributes["page"].Value);

                    doc1.FirstChild.Attributes["paging-cookie"].Value = hasMore.Item3;
                    doc1.FirstChild.Attributes["page"].Value = (counter + 1).ToString();
                    string tmp2 = doc1.OuterXml;
                    fx = tmp2.Substring(0, tmp2.Length - 8) + fx.Substring(prefixLength);
                    request.FetchXml = fx;
                    var r = (ExecuteFetchResponse)handler(request);
                    // Later pages lose both their opening root tag and their closing tag, leaving
                    // only the record elements to append.
                    var posOfclosure = r.FetchXmlResult.IndexOf('>') + 1;
                    sb.Append(r.FetchXmlResult, posOfclosure, r.FetchXmlResult.Length - posOfclosure - 12);
                    hasMore = FetchResultHasMoreRecords(r);
                }
                // The document is closed once, after the last page has been added.
                sb.Append(StringResources.GetString(-1797639828)); // finish xml struct
                // The merged XML replaces the result only when every page succeeded. If a later
                // page fails, the first page is returned unchanged.
                ret.Results["FetchXmlResult"] = sb.ToString();
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// single action for all handlers
        /// call addressed action first, then check for <more-records 1 - and build next fetch, execute again and copy result without header and footer
        /// </summary>
        /// <param name="FetchXml">fetch query</param>
        /// <param name="handler">action to get results</param>
        /// <returns></returns>
        public static string HandleFetchPaging(string FetchXml, Func<string,string> handler)
        {
            // A single page is returned as the handler sent it.
            string ret = handler(FetchXml);
            try
            {
                var hasMore = FetchResultHasMoreRecords(ret);
                if (!hasMore.Item1)
                    return ret;
                string fx = FetchXml;
                StringBuilder sb = new StringBuilder();
                // Same removal of the closing tag as in the response overload; the result must end
                // in the 12-character root closing tag.
                sb.Append(ret, 0, ret.Length - 12);
                while (hasMore.Item1)
                {
                    //fix of crm2011 unable to parse xmls with header <?xml version="1.0" encoding="utf-8"?>
                    string tmp = fx.Substring(0, fx.IndexOf('>') + 1);
                    var prefixLength = tmp.Length;
                    tmp += "</fetch>";
                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(tmp);
                    if (doc1.FirstChild.Attributes["paging-cookie"] == null)
                        doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("paging-cookie"));
                    int counter = hasMore.Item2;
                    if (doc1.FirstChild.Attributes["page"] == null)
                        doc1.FirstChild.Attributes.Append(doc1.CreateAttribute("page"));
                    else
                        counter = int.Parse(doc1.FirstChild.Attributes["page"].Value);

                    doc1.FirstChild.Attributes["paging-cookie"].Value = hasMore.Item3;
                    doc1.FirstChild.Attributes["page"].Value = (counter + 1).ToString();
                    string tmp2 = doc1.OuterXml;
                    fx = tmp2.Substring(0, tmp2.Length - 8) + fx.Substring(prefixLength);
                    // Only the local copy changes here; the caller's string is not touched.
                    FetchXml = fx;
                    var r = handler(FetchXml);
                    var posOfclosure = r.IndexOf('>') + 1;
                    sb.Append(r, posOfclosure, r.Length - posOfclosure - 12);
                    hasMore = FetchResultHasMoreRecords(r);
                }
                sb.Append(StringResources.GetString(-1797639828)); // finish xml struct
                return sb.ToString();
            }
            catch { }
            // As in the other overloads, a failure while paging returns the first page unchanged.
            return ret;
        }
    }
}

/*
 * Adds FetchXML paging attributes to a query and returns the serialized XML for paged
 * RetrieveMultiple requests.
 */
using System;
using System.Xml;

namespace ALVORIA.LormeLix
{
    public class Helper
    {
        /// <summary>
        /// Parses the text with DTD processing prohibited, then passes the document to the
        /// XmlDocument overload.
        /// </summary>
        public static string CreateXml(string xml, string cookie, int page, int count)
        {
            var stringReader = new System.IO.StringReader(xml);
            var reader = new XmlTextReader(stringReader);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            var doc = new XmlDocument();
            doc.Load(reader);
            return CreateXml(doc, cookie, page, count);
        }

        /// <summary>
        /// Sets paging-cookie only when a cookie is given, and always sets page and count on the
        /// root element; page 2 with count 0 yields page="2" count="0". Appending an attribute
        /// whose name already exists replaces it, so a count already in the fetch is overwritten.
        /// </summary>
        public static string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            XmlAttributeCollection attrs = doc.DocumentElement.Attributes;
            if (cookie != null)
            {
                XmlAttribute pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                attrs.Append(pagingAttr);
            }

            var pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = Convert.ToString(page);
            attrs.Append(pageAttr);

            var countAttr = doc.CreateAttribute("count");
            countAttr.Value = Convert.ToString(count);
            attrs.Append(countAttr);

            var sb = new System.Text.StringBuilder(1024);
            var stringWriter = new System.IO.StringWriter(sb);
            var writer = new XmlTextWriter(stringWriter);
            // The whole document, including the root's new attributes, is written into the
            // builder, and the writer is closed before the text is read.
            doc.WriteTo(writer);
            writer.Close();

            return sb.ToString();
        }
    }
}

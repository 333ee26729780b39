/*
 * Holds shared helpers for the plugins: writing debug text into "new_debugging" records, reading a
 * yes/no log switch from product settings, gzip+Base64 packing and unpacking of strings, light XML
 * escaping, and a recursive XML node lookup. The helpers share no state except two static fields
 * used for escaping. WriteLogtoEntity cuts the StringBuilder into pieces of up to 100,000
 * characters and creates one record per piece. ReadLogStatus can also turn off the static
 * Debugger.DebuggingIsActive flag and stop member debugging on the passed debugger. Compress and
 * Decompress are a matched pair, because Decompress relies on the 4-byte length prefix that
 * Compress writes.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;

namespace Storage.Plugins
{
    /// <summary>
    /// This class contain all the Shared methods between plugins
    /// </summary>
    public static class General
    {
        /// <summary>
        /// Each key is replaced by its value in GetXmlEncodedString: backslash and CR/LF become
        /// numeric character references, and a "&lt;![CDATA[" opener (with or without a space) has
        /// its "&lt;" written as "&amp;lt;".
        /// </summary>
        static Dictionary<string, string> XmlEncodeDictionary = new Dictionary<string, string>
        {
            {@"\" , @"&#92;"},
            {"\r", @"&#13;"},
            {"\n", @"&#10;"},
            {@"<![CDATA[", @"&lt;![CDATA["},
            {@"<![ CDATA[", @"&lt;![ CDATA["}
        };
        /// <summary>
        /// Stands in for each "\r\n" while the escape table runs, so line breaks survive when the
        /// caller asks to keep them.
        /// </summary>
        static string lineBreakTempString = @"LINEBREAKTEMPSTRING";
        /// <summary>
        /// Writes logs to the specified entity.
        /// </summary>
        /// <param name="inservice">The CRM service.</param>
        /// <param name="inDebugmessage">The debugging message.</param>
        /// <param name="inProductname">The name of the product.</param>
        /// <param name="inrequestID">The request ID.</param>
        /// <param name="inticks">The ticks.</param>
        /// <param name="inlogfilecounter">The logfile counter.</param>
        /// <param name="inPluginName">Name of the plugin.</param>
        /// <param name="inBusinessogicTriggered">if set to <c>true</c> [inbusinessogic triggered].</param>
        /// <param name="nameSuffix">The name suffix.</param>
        public static void WriteLogtoEntity(IOrganizationService inservice, StringBuilder inDebugmessage, string inProductname,
            Guid inrequestID, string inticks, int inlogfilecounter, string inPluginName, bool inBusinessogicTriggered, string nameSuffix = "")
        {
            //Loop that split the Debuging text into 100.000 characters blocks
            int iCounter = 0;
            int iChunkOffset = 0;
            // The suffix is added once, before the loop, so every record of this call gets the
            // same base name.
            inPluginName = inPluginName + nameSuffix;
            // An empty StringBuilder creates no record, but it is still cleared at the end.
            while (iChunkOffset < inDebugmessage.Length)
            {
                //This is the structure of the Logging entity
                Entity entlog = new Entity("new_debugging");
                //Create the file name
                if (inlogfilecounter == 0 && iCounter == 0)
                {
                    // The first piece of log file 0 gets the bare plugin name. For example,
                    // 250,000 characters with counter 0 and name "P" give the names "P", "P_0.1"
                    // and "P_0.2".
                    entlog.Attributes.Add("new_name", inPluginName);
                }
                else if (inlogfilecounter == 0 && iCounter != 0)
                {
                    entlog.Attributes.Add("new_name", inPluginName + "_" + inlogfilecounter.ToString() + "." + iCounter.ToString());
                }
                else if (iCounter == 0)
                {
                    // The first piece of a numbered log file takes the counter alone. With counter
                    // 2, the same 250,000 characters give the names "P_2", "P_2.1" and "P_2.2".
                    entlog.Attributes.Add("new_name", inPluginName + "_" + inlogfilecounter.ToString());
                }
                else
                {
                    entlog.Attributes.Add("new_name", inPluginName + "_" + inlogfilecounter.ToString() + "." + iCounter.ToString());
                }
                entlog.Attributes.Add("new_ticks", inticks);
                entlog.Attributes.Add("new_triggered", inBusinessogicTriggered);
                entlog.Attributes.Add("new_product", inProductname);
                entlog.Attributes.Add("new_requestid", inrequestID.ToString());
                // A full piece of 100,000 characters is taken only while more text remains beyond
                // it; otherwise the rest of the text is taken, so the last piece can be shorter.
                if (inDebugmessage.Length > iChunkOffset + 100000)
                    entlog.Attributes.Add("new_value", inDebugmessage.ToString(iChunkOffset, 100000));
                else
                    entlog.Attributes.Add("new_value", inDebugmessage.ToString(iChunkOffset, inDebugmessage.Length - iChunkOffset));
                //This is the create log entity function
                inservice.Create(entlog);
                //Counter for the 100.000 characters block
                iChunkOffset = iChunkOffset + 100000;
                //Counter for the split of Debugger into files this is important for writing the log file name
                iCounter++;
            }
            // The caller's builder is emptied after all records are created, so the same text is
            // not written twice. If Create throws, the builder is left uncleared.
            inDebugmessage.Clear();
        }
        /// <summary>
        /// This function read the log status from the ALVORIA Settings
        /// </summary>
        /// <param name="service">this is the CRM service</param>
        /// <param name="inIntermediateDebugger">The intermediate debugger .</param>
        /// <returns></returns>
        public static bool ReadLogStatus(IOrganizationService service, IDebugger inIntermediateDebugger)
        {
            // This overload uses the product "PerfectTaxMatrix" and the setting "LC-IsLogActive".
            return ReadLogStatus(service, inIntermediateDebugger, "PerfectTaxMatrix", "LC-IsLogActive");
        }
        /// <summary>
        /// Returns true only when exactly one matching setting holds "yes" in any letter case, or
        /// when the query itself throws.
        /// </summary>
        public static bool ReadLogStatus(IOrganizationService service, IDebugger inIntermediateDebugger, string productName, string settingsName)
        {
            bool returnvalue = false;
            try
            {
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Read Product setting for LC-IsLogActive");
                }
                //Setup query expression
                QueryExpression query = new QueryExpression("new_productsettings");
                //Join data link entity
                query.AddLink("new_product", "new_productid", "new_productid").LinkCriteria.AddCondition
                ("new_name", ConditionOperator.Equal, productName);

                // Records are filtered on the setting name, and the linked product record is
                // filtered on the product name, joined through new_productid.
                query.Criteria.AddCondition("new_name", ConditionOperator.Equal, settingsName);
                query.ColumnSet = new ColumnSet("new_value");
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Starting Productsettings for LC-IsLogActive Read");
                }
                EntityCollection retrieveedEntityResult = service.RetrieveMultiple(query);
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Ending Productsettings for LC-IsLogActive Read");
                }
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Records retrieved for LC-IsLogActive Productsettings: " + retrieveedEntityResult.Entities.Count.ToString());
                }
                // Zero matches or more than one match leave returnvalue false, so logging is
                // turned off.
                if (retrieveedEntityResult.Entities.Count == 1)
                {
                    try
                    {
                        // If the record lacks "new_value", the indexer throws, and the inner catch
                        // turns this into false instead of leaving through the outer catch.
                        if (retrieveedEntityResult.Entities[0].Attributes["new_value"].ToString().ToLower() == "yes")
                        {
                            returnvalue = true;
                        }
                    }
                    catch
                    {
                        inIntermediateDebugger?.Information("Product setting for LC-IsLogActive was not readable therefore setted to false. New Record created.");
                        returnvalue = false;
                    }
                }
                // Any false result sets the global debugging flag off and stops member debugging
                // on the passed debugger, if there is one.
                if (returnvalue == false)
                {
                    //if ProductSettings Log Status is equal to Not
                    Debugger.DebuggingIsActive = false;
                    inIntermediateDebugger?.StopMemberDebugging(null);
                }
                else if (productName == "PerfectTaxMatrix")
                {
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("The log setting is contained in the PerfectTaxMatrix Log status setting data.");
                    }
                }
                else
                {
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("The log setting is contained in the specific product log status data.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Product setting for LC-IsLogActive exception message: " + ex.Message);
                }
                // An exception from the query or the debugger returns true without reaching the
                // disable step, so the debugging flag is not changed.
                return true;
            }
            if (inIntermediateDebugger != null)
            {
                inIntermediateDebugger.Information("Product setting for LC-ListIssingDropped=" + returnvalue.ToString());
            }
            return returnvalue;
        }

        /// <summary>
        /// To attach in e.g. CRM 
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string Compress(string text)
        {
            // The prefix stores this UTF-8 byte count, not the string length. For example, "abc"
            // gives 3.
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            // The GZipStream must be disposed before this point, so that all compressed bytes are
            // flushed. Passing leaveOpen true keeps the MemoryStream usable for reading.
            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // The layout is four bytes of uncompressed length, in the machine's byte order from
            // BitConverter, followed by the gzip data. The whole block is then Base64-encoded.
            byte[] gzBuffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }

        /// <summary>
        /// From e.g. CRM
        /// </summary>
        /// <param name="compressedText"></param>
        /// <returns></returns>
        public static string Decompress(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                // The buffer size comes from the prefix, so the input must have been made by
                // Compress. Fewer than four decoded bytes makes ToInt32 throw.
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                // If the stream ends early, the unread tail of the buffer stays zero and is
                // decoded as NUL characters.
                byte[] buffer = new byte[msgLength];

                ms.Position = 0;
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // Read is called until the buffer is full or the stream ends, since one call
                    // may return fewer bytes.
                    int offset = 0, read;
                    while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

        public static string GetXmlEncodedString(string inValueStr, bool doNotReplaceLineBreaks = false)
        {
            // Null, empty and whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(inValueStr))
                return inValueStr;

            // Only "\r\n" pairs are protected. A lone "\r" or "\n" is still replaced with its
            // numeric reference.
            if (doNotReplaceLineBreaks)
            {
                //replace the line breaks with a temporary holder to avoid replacing issues
                inValueStr = inValueStr.Replace("\r\n", lineBreakTempString);
            }

            foreach (KeyValuePair<string, string> dataEntry in XmlEncodeDictionary)
            {
                inValueStr = inValueStr.Replace(dataEntry.Key, dataEntry.Value);
            }

            if (doNotReplaceLineBreaks)
            {
                //replace the temporary holder with the line breaks
                inValueStr = inValueStr.Replace(lineBreakTempString, "\r\n");
            }

            return inValueStr;
        }
        /// <summary>
        /// Returns the first node named nodeName. All nodes in the given list are checked before
        /// any children are searched, and null is returned if nothing matches.
        /// </summary>
        public static XmlNode FindNode(string nodeName, XmlNodeList nodes)
        {
            XmlNode found = null;

            foreach (XmlNode node in nodes)
            {
                if (node.Name == nodeName)
                {
                    return node;
                }
            }

            // Each node's subtree is searched fully before the next node's, so a match deep under
            // the first node wins over a match among the second node's direct children.
            foreach (XmlNode childNode in nodes)
            {
                found = FindNode(nodeName, childNode.ChildNodes);
                if (found != null)
                {
                    break;
                }
            }

            return found;
        }
    }
}

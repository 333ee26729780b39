using System;
using System.Xml;

namespace System.Web.Services.Protocols
{
    /// <summary>
    /// Detail starts as an empty XmlDocument rather than null, so nodes can be appended right away.
    /// </summary>
    public class SoapException :  Exception
    {
        // Summary:
        //     Stores extra information for this System.Web.Services.Protocols.SoapException
        //     instance.
        public XmlDocument Detail = new XmlDocument() ;
    }
}

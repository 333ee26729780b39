/*
 * Declares one thread-static flag, FetchXML_FetchAllRecords, and nothing else.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.CompilerServices;


namespace Storage.CrmDataProvider.WebService
{
    public class FetchMethods
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, which starts as false.
        /// </summary>
        [ThreadStatic]
        public static bool FetchXML_FetchAllRecords = false;

        
    }    
}

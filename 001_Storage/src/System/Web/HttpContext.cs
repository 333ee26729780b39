using System;
using System.Web;
using Storage.CrmDataProvider;

namespace System.Web
{
    /// <summary>
    /// Reading Current always throws NotSupportedException, so no caller can get a connection from
    /// it.
    /// </summary>
    public class HttpContext
    {
        /// <summary>
        /// Only for backward compatibility. To get rid of warning messages in PS15.5
        /// </summary>
        public static ManagedConnection Current => throw new NotSupportedException("");
    }
}

/*
 * Exposes the shared ManagedConnection instance through the static InitParameters property, so
 * callers reach the connection without keeping their own reference.
 */
using System;

namespace Storage.CrmDataProvider
{
    public class Helper
    {
        private static readonly object padlock = new object();
        
        public static ManagedConnection InitParameters
        {  
            get
            {
                 return ManagedConnection.Instance;
            }
        }

        public class XmlHelper
        {
            public static System.Xml.XmlNode FindNode(Object p1, Object p2)
            {
                return null;
            }
        }
    }
}

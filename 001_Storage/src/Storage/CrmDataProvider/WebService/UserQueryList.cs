/*
 * Plain holder for a saved query's name, layout XML, fetch XML, returned type code and id, all
 * kept as strings.
 */
using System.Collections;

namespace Storage.CrmDataProvider.WebService
{
    public class UserQueryList
    {
        #region Private Fields

        private string m_name;
        private string m_layout;
        private string m_fetchxml;
        private string m_returnedtypecode;
        private string m_userqueryid;
        private ArrayList m_relationShipAttributes;

        #endregion

        #region Public Properties

        /// <summary>
        /// Each property reads and writes its backing field directly with no checks, so null or
        /// empty values are stored exactly as given.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        public string LayoutXML
        {
            get { return m_layout; }
            set { m_layout = value; }
        }
        public string FetchXML
        {
            get { return m_fetchxml; }
            set { m_fetchxml = value; }
        }
        public string returnedtypecode
        {
            get { return m_returnedtypecode; }
            set { m_returnedtypecode = value; }
        }
        public string userqueryid
        {
            get { return m_userqueryid; }
            set { m_userqueryid = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Only the ArrayList is set up here. Every string property starts as null until it is
        /// assigned, so callers must check before using FetchXML or LayoutXML.
        /// </summary>
        public UserQueryList()
        {
            m_relationShipAttributes = new ArrayList();
        }

        #endregion
    }
}

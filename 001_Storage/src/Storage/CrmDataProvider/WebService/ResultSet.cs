/*
 * Wraps an EntityCollection as an XmlDocument whose single root child is an EntityCollectionNode,
 * and carries a culture chosen per instance.
 */
#region Usings

using System.Globalization;
using System.Xml;
using Microsoft.Xrm.Sdk;

#endregion

namespace Storage.CrmDataProvider.WebService {
    #region Custom Classes & Attributes

    public class ResultSet : XmlDocument {
        #region Static Fields

        /// <summary>
        /// One shared en-US culture, created once when the type is initialized.
        /// </summary>
        internal static readonly CultureInfo fixedCulture = CultureInfo.CreateSpecificCulture("en-US");

        #endregion

        #region Constructors

        /// <summary>
        /// SetCulture runs before the root node is built, so the chosen culture is already set when
        /// this document is passed to EntityCollectionNode. With ci null, the culture stays
        /// CurrentCulture.
        /// </summary>
        public ResultSet(EntityCollection inEC, CultureInfo ci = null) {
            if (ci != null) {
                SetCulture(ci);
            }
            this.AppendChild(new EntityCollectionNode(inEC, this));
        }

        #endregion

        #region Private Fields

        private CultureInfo m_CI = CultureInfo.CurrentCulture;

        #endregion

        #region Culture Accessors

        internal CultureInfo GetCulture() {
            return m_CI;
        }

        internal void SetCulture(CultureInfo value) {
            m_CI = value;
        }

        #endregion

        #region Custom Operators

        public static explicit operator ResultSet(EntityCollection ec) {
            return new ResultSet(ec);
        }

        #endregion
    }

    #endregion
}

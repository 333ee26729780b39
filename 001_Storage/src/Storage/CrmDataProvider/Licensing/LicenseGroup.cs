/*
 * Bundles a division name, a group name, a sequence of string-keyed DataContainer groupings and a
 * header-count flag into one object; the constructor sets all four, and every property can be
 * changed afterward.
 */
using System.Linq;
using System.Collections.Generic;


namespace Storage.CrmDataProvider.Licensing
{
    public class LicenseGroup
    {
        /// <summary>
        /// The reference is kept as given; a deferred LINQ query passed in runs again each time
        /// Data is enumerated.
        /// </summary>
        private IEnumerable<IGrouping<string, DataContainer>> _data;

        private string _grpName;

        private string _divName;

        /// <summary>
        /// inIncludeCountInHeader defaults to false when omitted, and NeverLicensed is not set
        /// here, so it stays false until assigned.
        /// </summary>
        public LicenseGroup(string inDivName, string inGrpName, IEnumerable<IGrouping<string, DataContainer>> inData, bool inIncludeCountInHeader = false)
        {
            this.DivName = inDivName;
            this.GroupName = inGrpName;
            this.Data = inData;
            this.IncludeCountInHeader = inIncludeCountInHeader;
        }

        public IEnumerable<IGrouping<string, DataContainer>> Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public string GroupName
        {
            get { return _grpName; }
            set { _grpName = value; }
        }

        public string DivName
        {
            get { return _divName; }
            set { _divName = value; }
        }

        private bool _includeHdrCnt;

        public bool IncludeCountInHeader
        {
            get { return _includeHdrCnt; }
            set { _includeHdrCnt = value; }
        }

        /// <summary>
        /// False for user groups: the report counts them as licensed users and lists them.
        /// </summary>
        public bool NeverLicensed { get; set; }
    }
}

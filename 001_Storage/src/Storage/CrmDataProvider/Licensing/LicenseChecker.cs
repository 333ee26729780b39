using System;
using System.Collections.Generic;

namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// One column of the licence report: the cell text of a group, the sort key of the column and
    /// the optional header text computed from the first group.
    /// </summary>
    public class LicenseChecker
    {
        private readonly Func<List<DataContainer>, string> _primaryCalculator;
        private readonly string _licenseKey;
        private readonly Func<List<DataContainer>, string> _secondaryCalculator;

        public LicenseChecker(Func<List<DataContainer>, string> primaryCalculator, string licenseKey, Func<List<DataContainer>, string> secondaryCalculator)
        {
            _primaryCalculator = primaryCalculator;
            _licenseKey = licenseKey;
            _secondaryCalculator = secondaryCalculator;
        }

        public Func<List<DataContainer>, string> GetPrimaryCalculator() => _primaryCalculator;

        public string GetLicenseKey() => _licenseKey;

        public Func<List<DataContainer>, string> GetSecondaryCalculator() => _secondaryCalculator;
    }
}

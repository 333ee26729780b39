// Stand-in for the code's hidden string tables (the StringResources table and the str table of
// SimpleSettings). The tables are not in the repository, so every string comes out empty.

/// <summary>
/// Hidden strings by number: always an empty string here.
/// </summary>
internal static class StringResources
{
    internal static string GetString(int id)
    {
        return string.Empty;
    }
}

/// <summary>
/// Hidden debug texts of SimpleSettings: all empty here.
/// </summary>
internal static class str
{
        internal const string _001 = "";
        internal const string _002 = "";
        internal const string _003 = "";
        internal const string _004 = "";
        internal const string _005 = "";
        internal const string _006 = "";
        internal const string _007 = "";
        internal const string _008 = "";
        internal const string _009 = "";
        internal const string _00a = "";
        internal const string _00b = "";
        internal const string _00c = "";
        internal const string _00d = "";
        internal const string _00e = "";
        internal const string _00f = "";
        internal const string _010 = "";
        internal const string _011 = "";
        internal const string _012 = "";
        internal const string _013 = "";
        internal const string _014 = "";
        internal const string _015 = "";
        internal const string _016 = "";
        internal const string _017 = "";
        internal const string _018 = "";
        internal const string _019 = "";
        internal const string _01a = "";
        internal const string _01b = "";
        internal const string _01c = "";
        internal const string _01d = "";
        internal const string alvoria_setting = "";
        internal const string domainList = "";
        internal const string processresult = "";
}

namespace Storage.CrmDataProvider.PerfectCoding
{
    /// <summary>
    /// Hidden names written in the code's own encoding: not decoded here, so every name comes out empty.
    /// </summary>
    internal static class Splitter
    {
        internal static string InSplit(string hidden)
        {
            return string.Empty;
        }
    }
}

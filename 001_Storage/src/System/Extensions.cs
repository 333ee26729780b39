namespace System
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Provide like dmethod on string
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// SQL like type string compare
        /// </summary>
        public static bool Like(this string str, string pattern)
        {
            // Null only matches null: both null gives true, just one null gives false.
            if (str == null || pattern == null)
            {
                return str == pattern ;
            }

            // Escaping first leaves only ? (one char) and * (any run) as wildcards; the match
            // covers the whole string, ignores case, and * also spans newlines.
            return new Regex(@"^" + Regex.Escape(pattern).Replace(@"\?", @".").Replace(@"\*", @".*") + @"$", RegexOptions.Singleline | RegexOptions.IgnoreCase).IsMatch(str);
        }
    }
}

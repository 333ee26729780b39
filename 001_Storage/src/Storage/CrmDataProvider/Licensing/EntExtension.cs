/*
 * Adds ValueOrDefault to Entity: a string attribute that is null, empty or only whitespace is
 * replaced by the given default.
 */
using Microsoft.Xrm.Sdk;

namespace Storage.CrmDataProvider.Licensing
{
    public static class EntExtension
    {
        public static string ValueOrDefault(this Entity source, string inAttribute, string inDefault)
        {
            var temp = source.GetAttributeValue<string>(inAttribute);
            if (string.IsNullOrWhiteSpace(temp))
                return inDefault;
            return temp;
        }
    }
}

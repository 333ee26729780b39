/*
 * Extension helpers for object serialization and string handling: BinaryFormatter round trips as
 * Base64 text or raw bytes, a Base64 encoder with an optional prefixed byte-cast form, a URI query
 * parser and a length trimmer. Serialize pairs with Deserialize and SerializeRaw with
 * DeserializeRaw. Mixing the pairs fails, because one side expects Base64 text.
 */
using Storage.CrmDataProvider;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

namespace System
{
    /// <summary>
    /// Provides string and object extensions
    /// </summary>
    public static class StringExtensions
    {
        public static string Serialize(this object source)
        {
            var formatter = new BinaryFormatter();
            var        ms        = new MemoryStream();

            formatter.Serialize(ms, source);

            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// When a binder is given, it maps type names read from the stream to types before the
        /// objects are built. The cast to T throws InvalidCastException if the stored object is
        /// another type.
        /// </summary>
        public static T Deserialize<T>(this string inSerialized, SerializationBinder binder = null)
        {
            IFormatter formatter = new BinaryFormatter();

            if (binder != null)
            {
                formatter.Binder = binder;
            }

            byte[] bytes = Convert.FromBase64String(inSerialized);
            var    ms    = new MemoryStream(bytes);

            return (T)formatter.Deserialize(ms);
        }

        public static byte[] SerializeRaw(this object source)
        {
            var formatter = new BinaryFormatter();
            var        ms        = new MemoryStream();

            formatter.Serialize(ms, source);

            return ms.ToArray();
        }

        public static T DeserializeRaw<T>(this byte[] inSerialized)
        {
            return (T)new BinaryFormatter().Deserialize(new MemoryStream(inSerialized));
        }

        public static string ToBase64(this string source, System.Text.Encoding inEncoding = null, bool inCreateScrambledBase64 = false)
        {
            if (source == null)
            {
                throw new ArgumentNullException( "source");
            }

            if (inEncoding == null)
            {
                inEncoding = System.Text.Encoding.ASCII;
            }

            if (inCreateScrambledBase64)
            {
                // Ignores inEncoding and keeps only the low byte of each char, so "é" (U+00E9)
                // becomes byte 0xE9 and U+0100 becomes 0x00. The literal prefix is placed before
                // the Base64 text.
                return "®º²˜" + Convert.ToBase64String(source.Select(c => (byte)c).ToArray());
            }

            return Convert.ToBase64String(inEncoding.GetBytes(source));
        }

        public static NameValueCollection ParseQueryString(this Uri uri)
        {
            NameValueCollection queryParameters = new NameValueCollection();
            if (!String.IsNullOrWhiteSpace(uri.Query))
            {
                // Drops the leading '?' and splits each pair at the first '=' only, so
                // "?a=1&b=x%3Dy&c" gives a=1, b=x=y and c with an empty value. Keys are not
                // URL-decoded, and repeated keys collect all their values.
                var querySegments = uri.Query.Remove(0, 1).Split('&').Select(segment => segment.Split(new[] { '=' }, 2).ToArray());
                foreach (string[] segment in querySegments)
                {
                    queryParameters.Add(segment[0], segment.Length > 1 ? WebUtility.UrlDecode(segment[1]) : string.Empty);
                }
            }
            return queryParameters;
        }

        public static string TrimToLength(this string str, int maxLength)
        {
            // A null str counts as length 0 here, so it comes back unchanged for any maxLength of
            // zero or more.
            if ((str ?? string.Empty).Length > maxLength)
            {
                return str.Substring(0, maxLength);
            }

            return str;
        }
    }
}

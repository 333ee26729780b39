/*
 * A file entry in a blob listing. Its Properties map is built on first read from every element
 * below the source's Properties elements, keyed by local name.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Storage.BlobManagement
{
    public class BlobFile : BlobItem
    {
        private Dictionary<string, string> m_properties;

        public BlobFile(XElement source) : base(source, BlobItemType.File)
        {
        }

        public Dictionary<string, string> Properties
        {
            get
            {
                if (m_properties == null)
                {
                    // With no source, a new empty map is returned on each read and nothing is
                    // cached.
                    if (_source == null) return new Dictionary<string, string>();

                    m_properties = new Dictionary<string, string>();
                    foreach (var property in _source?.Descendants("Properties").Descendants())
                    {
                        // Add throws ArgumentException if the same local name occurs twice among
                        // those elements.
                        m_properties.Add(property.Name.LocalName, property.Value);
                    }
                }
                return m_properties;
            }
        }
    }
}

/*
 * The base type for entries read from a blob listing element. ItemId is the value of the first
 * Name descendant. Name is the part of that id after the last slash. Both are computed on first
 * read and then cached.
 */
using System.Xml.Linq;
using System.Linq;

namespace Storage.BlobManagement
{
    public abstract class BlobItem
    {
        public enum BlobItemType
        {
            Undefined = 0
            , File = 1
            , Folder = 2
        }

        private string m_itemId;
        private string m_name;
        private BlobItemType m_blobItemType;

        protected XElement _source;

        public BlobItem(XElement source, BlobItemType inType)
        {
            _source = source;
            SetBlobItemType(inType);
        }

        public string ItemId
        {
            get
            {
                // A null result is not cached, so when no Name element exists the lookup runs
                // again on each read.
                if (m_itemId == null)
                {
                    m_itemId = _source?.Descendants("Name")?.FirstOrDefault()?.Value;
                }
                return m_itemId;
            }
        }

        public string Name
        {
            get
            {
                if (m_name == null)
                {
                    // Trailing slashes are trimmed first, so a folder id "dir/sub/" yields "sub".
                    string temp = (ItemId ?? string.Empty).TrimEnd('/');
                    if (temp.Contains("/"))
                    {
                        // For example, "dir/sub/file.txt" becomes "file.txt".
                        var tempName = temp.Substring(temp.LastIndexOf("/") + 1).Trim('/');

                        m_name = tempName;
                    }
                    else
                    {
                        m_name = temp;
                    }
                }

                // An empty name is cached too. Then the full id is returned: "/" trims to "" and
                // returns "/", and a null id returns null.
                if (!string.IsNullOrWhiteSpace(m_name))
                {
                    return m_name;
                }
                else
                {
                    return m_itemId;
                }
            }
        }

        public BlobItemType ItemType
        {
            get { return m_blobItemType; }
        }

        private void SetBlobItemType(BlobItemType itemType)
        {
            m_blobItemType = itemType;
        }
    }
}

/*
 * A folder entry; it adds nothing to BlobItem.
 */
using System.Xml.Linq;

namespace Storage.BlobManagement
{
    public class BlobFolder : BlobItem
    {
        public BlobFolder(XElement source)
            : base(source, BlobItemType.Folder)
        {
        }
    }
}

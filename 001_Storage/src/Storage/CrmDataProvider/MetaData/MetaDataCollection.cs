/*
 * Holds a list of entity metadata that starts empty, so callers can add to it without a null
 * check.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Metadata;

namespace Storage.CrmDataProvider.MetaData
{
    public class MetaDataCollection
    {
        public List<EntityMetadata> CustomizeableEntities = new List<EntityMetadata>();

        public MetaDataCollection()
        {
        }
    }
}

/*
 * Exposes a static Instance property that always throws NotSupportedException, so reading it
 * always fails.
 */
using System;

namespace Storage.CrmDataProvider.MetaData
{
    public class MetaDataManager
    {
        public MetaDataManager()
        {
        }

        public static ManagedConnection Instance
        {
            get
            {
                throw new NotSupportedException(StringResources.GetString(-1797599060));
            }
        }
    }
}

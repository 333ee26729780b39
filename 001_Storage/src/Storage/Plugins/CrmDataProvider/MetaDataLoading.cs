/*
 * Keeps a single process-wide flag so that only one metadata load runs at a time.
 * GetLoadingStatus(true) claims the flag under a lock and returns true only to the caller that set
 * it. GetLoadingStatus(false) just reports whether the flag is free. Free clears it again.
 */
namespace Storage.Plugins.CrmDataProvider
{
    public static class MetaDataLoading
    {
        private static readonly object StandardLocker = new object();
        private static bool LoadProcessIsRunning = false;

        public static bool GetLoadingStatus(bool inSetLock)
        {
            lock (StandardLocker)
            {
                if (inSetLock == false)
                { return !LoadProcessIsRunning; }
                else
                {
                    if (LoadProcessIsRunning) return false;
                    else
                    {
                        LoadProcessIsRunning = true;
                        return true;
                    }
                }
            }
        }

        public static void Free()
        {
            lock (StandardLocker)
            {
                LoadProcessIsRunning = false;
            }
        }
    }
}

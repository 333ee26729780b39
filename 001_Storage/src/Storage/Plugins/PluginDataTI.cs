/*
 * State held for one DefaultWorker: a dial-out string list parsed lazily from the worker's
 * PluginManager settings, a start timestamp, per-key search field lists and a retry count of 3.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Storage.Plugins
{
    /// <summary>
    /// Container for global Titan Integration
    /// </summary>
    public class PluginDataTI
    {
        private Storage.CrmDataProvider.PluginBase.DefaultWorker<PluginDataTI> plugin;

        private IEnumerable<string> _optionalDialOutStrings;

        /// <summary>
        /// Ticks at construction, left-padded with zeros to 20 digits, so 637000000000000000
        /// becomes 00637000000000000000 and string order matches time order.
        /// </summary>
        public string startingtick = DateTime.Now.Ticks.ToString().PadLeft(20).Replace(' ', '0');

        /// <summary>
        /// Collection of fields in which to search for a matching number
        /// </summary>
        public Dictionary<string, List<string>> searchFields = new Dictionary<string, List<string>>();

        public PluginDataTI(Storage.CrmDataProvider.PluginBase.DefaultWorker<PluginDataTI> inWP)
        {
            plugin = inWP;
        }

        public IEnumerable<string> OptionalDialOutStrings
        {
            get
            {
                if (_optionalDialOutStrings == null)
                {
                    // Splits the setting on semicolons and drops empty parts, so "0;;9;" yields
                    // "0" and "9"; a missing setting gives null through the ?. operator.
                    var tempSplit = plugin.PluginManager[StringResources.GetString(-1797551710)]?.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    if (tempSplit != null)
                    {
                        _optionalDialOutStrings = new List<string>(tempSplit);
                    }
                }

                // A missing setting leaves the cache null, so every later get repeats the lookup
                // and returns a fresh empty list.
                return _optionalDialOutStrings ?? new List<string>();
            }
        }

        public int RetryOnErrorCounter = 3;
    }
}

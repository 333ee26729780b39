namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    /// <summary>
    /// Holds the last exception for one debugger instance, separate from the static
    /// Debugger.LastException.
    /// </summary>
    public class UserDebugger {
        /// <summary>
        /// <para>PEPR: LastException</para>
        /// </summary>
        private Exception lastException = null;
        /// <summary>
        /// <para>PEPRG: LastException</para>
        /// </summary>
        public Exception LastException {
            get {
                return this.lastException;
            }
            set {
                this.lastException = value;
            }
        }
        /// <summary>
        /// <para>PEFN: CreateDebugger</para>
        /// </summary>
        internal IDebugger CreateDebugger(string parentName, object parent) {
            // Always returns null as written.
            return null;
        }
    }
}

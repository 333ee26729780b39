namespace Storage.CrmDataProvider.PerfectCoding {
    using Microsoft.Xrm.Sdk;
    /// <summary>
    /// Declares the three log-line events of IDebugger; nothing in this class raises them.
    /// </summary>
    public class UserDebug : IDebugger {
        #region IDebugger Membners
        /// <summary>
        /// Fired by every complete DebugLine
        /// </summary>
        public event Debugger.WriteLogLine OnWriteLogLine;
        /// <summary>
        /// Fired by every complete DebugLine
        /// </summary>
        public event Debugger.WriteLogLineExtension OnWriteLogLineExtension;
        /// <summary>
        /// Fired by every complete DebugLine
        /// </summary>
        public event Debugger.WriteLogLineSource OnWriteLogLineSource;
        /// <summary>
        /// No setup; the events stay null until handlers subscribe.
        /// </summary>
        public UserDebug() {
        }
        #endregion IDebugger Membners
    }
}

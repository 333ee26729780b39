namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    using System.Text;
    using static Debugger;
    /// <summary>
    /// Per-request debug state: a file-insert counter, a message buffer and a request id that is
    /// fixed when the instance is created.
    /// </summary>
    public class DebugDataExtensionBase : IDebugDataExtensionBase {
        public int logfilecounter;
        public System.Text.StringBuilder debugmessage = new StringBuilder();
        /// <summary>
        /// Created once per instance and never reassigned, so every debug row of the same instance
        /// has the same id.
        /// </summary>
        public Guid localRequestID = Guid.NewGuid();
        /// <summary>
        /// The counter for the fileinserts for each local request
        /// </summary>
        public int LogFileCounter {
            get {
                return this.logfilecounter;
            }
            set {
                this.logfilecounter = value;
            }
        }
        public StringBuilder DebugMessage {
            get {
                return this.debugmessage;
            }
        }
        /// <summary>
        /// The Id of this local request. All debug rows of the same request are identified by this LocalRequestID
        /// </summary>
        public Guid LocalRequestID {
            get {
                return this.localRequestID;
            }
        }
    }
}

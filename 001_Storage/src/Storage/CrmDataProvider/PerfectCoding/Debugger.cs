namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    using System.Diagnostics;
    /// <summary>
    /// Process-wide static debug settings. The internal setters are the only writers, so code
    /// outside the assembly can only read them.
    /// </summary>
    public class Debugger {
        #region Statics
        static UserDebugger userDebugger;
        /// <summary>
        /// Gets the userDebugger.
        /// </summary>
        /// <value>The userDebugger.</value>
        public static UserDebugger UserDebugger {
            get { return userDebugger; }
        }
        static Exception lastException;
        /// <summary>
        /// <para>PEFN: PluginDebuggerNoSandbox</para>
        /// </summary>
        public static UserDebugger PluginDebuggerNoSandbox(IDebugDataExtensionBase debugDataExtensionBasePassthrough) {
            // Always returns null as written, so callers must handle a null debugger.
            return null;
        }
        /// <summary>
        /// <para>PEFN: PluginDebugger</para>
        /// </summary>
        public static UserDebugger PluginDebugger(Guid inGuid) {
            // Always returns null as written.
            return null;
        }
        #endregion Statics
        #region Delegates

        /// <summary>
        /// Handlers get the message by ref and can change the text before it is written.
        /// </summary>
        public delegate void WriteLogLine(ref string msg);

        public delegate void WriteLogLineExtension(ref string msg, IDebugDataExtensionBase dbgExtensionData);

        public delegate void WriteLogLineSource(ref string msg, object source);

        #endregion Delegates
        #region public
        /// <summary>
        /// <para>PEFN: DebuggingIsActive</para>
        /// </summary>
        public static bool DebuggingIsActive = true;
        /// <summary>
        /// Gets a value indicating whether throw on exception.
        /// </summary>
        /// <value><c>true</c> if [throw on exception]; otherwise, <c>false</c>.</value>
        static bool throwOnException = true;
        /// <summary>
        /// Gets a value indicating whether [throw on exception].
        /// </summary>
        /// <value><c>true</c> if [throw on exception]; otherwise, <c>false</c>.</value>
        public static bool ThrowOnException {
            get { return throwOnException; }
        }
        /// <summary>
        /// Gets the StackTraceLogDepth.
        /// </summary>
        /// <value>The stack trace log depth.</value>
        static int stackTraceLogDepth = 1;
        /// <summary>
        /// Gets the StackTraceLogDepth.
        /// </summary>
        /// <value>The stack trace log depth.</value>
        public static int StackTraceLogDepth {
            get { return stackTraceLogDepth; }
        }
        /// <summary>
        /// Gets the debugtarget.
        /// </summary>
        /// <value>The debugtarget.</value>
        static eDebugTarget debugtarget = eDebugTarget.eEvent;
        /// <summary>
        /// Gets the debugtarget.
        /// </summary>
        /// <value>The debugtarget.</value>
        public static eDebugTarget Debugtarget {
            get { return debugtarget; }
        }
        /// <summary>
        /// Maximum number of characters of a debug line which will be stored
        /// </summary>
        static int maxDebugLineSize = 2048;
        /// <summary>
        /// Maximum number of characters of a debug line which will be stored
        /// </summary>
        public static int MaxDebugLineSize {
            get { return maxDebugLineSize; }
        }
        /// <summary>
        /// Gets the last exception.
        /// </summary>
        /// <value>The last exception.</value>
        public static Exception LastException {
            get { return lastException; }
        }
        #endregion
        #region Enums
        /// <summary>
        /// Flags: targets can be combined, e.g. eEvent | eFile gives 3.
        /// </summary>
        [Flags]
        public enum eDebugTarget : int {
            eEvent = 1,
            eFile = 2,
            eObjectEvent = 4
        }

        public enum eMsgType : int {
            Information = 0,
            Error = 1,
            InnerError = 2,
            StartBlock = 3,
            EndBlock = 4,
            StackTrace = 5,
            Exception = 6,
            LegacyDebug = 7,
            Static = 8
        }

        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Debugger"/> class.
        /// </summary>
        public Debugger() {
        }
        #endregion
        internal static void SetUserDebugger(UserDebugger inUserDebugger) {
            userDebugger = inUserDebugger;
        }
        internal static void SetThrowOnException(bool inThrowOnException) {
            throwOnException = inThrowOnException;
        }
        internal static void SetStackTraceLogDepth(int inStackTraceLogDepth) {
            stackTraceLogDepth = inStackTraceLogDepth;
        }
        internal static void SetDebugTarget(eDebugTarget inDebugTarget) {
            debugtarget = inDebugTarget;
        }
        internal static void SetMaxDebugLineSize(int inMaxDebugLineSize) {
            maxDebugLineSize = inMaxDebugLineSize;
        }
        internal static void SetLastException(Exception inException) {
            lastException = inException;
        }
    }
}

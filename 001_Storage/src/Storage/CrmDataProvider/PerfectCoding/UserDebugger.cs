/*
 * Keeps a settable last exception and offers several entry methods that hand a member name and an
 * optional parent to CreateDebugger. CreateDebugger returns null, so every entry method yields
 * null. MethodEnter passes only the method's Name, with no parent.
 */
namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    public class UserDebugger {
        /// <summary>
        /// <para>PEPR: LastException</para>
        /// </summary>
        private Exception lastException = null;
        /// <summary>
        /// <para>PEPRG: LastException</para>
        /// </summary>
        public Exception LastException {
            // Plain field access with no checks; assigning null clears the stored exception.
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
            return null;
        }
        /// <summary>
        /// The ways callers ask for the debugger of one member; each hands over to CreateDebugger.
        /// </summary>
        public IDebugger Init(string memberName, object parent) {
            // The entries differ only in name and in whether a parent is passed on, so callers can
            // use them interchangeably.
            return this.CreateDebugger(memberName, parent);
        }
        public IDebugger StartMemberDebugging(string memberName, object parent) {
            return this.CreateDebugger(memberName, parent);
        }
        public IDebugger SetMemberDebugging(string memberName, object parent) {
            return this.CreateDebugger(memberName, parent);
        }
        public IDebugger GetDebugger(string memberName, object parent) {
            return this.CreateDebugger(memberName, parent);
        }
        public IDebugger Debugger(string memberName, object parent) {
            return this.CreateDebugger(memberName, parent);
        }
        public IDebugger InBetweenGetDebugMember(string memberName) {
            return this.CreateDebugger(memberName, null);
        }
        public IDebugger MethodEnter(System.Reflection.MethodBase method) {
            // Reads method.Name, so a null MethodBase throws NullReferenceException before
            // CreateDebugger is reached.
            return this.CreateDebugger(method.Name, null);
        }
    }
}

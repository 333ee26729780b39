/*
 * Declares two logging contracts: one exposing per-request trace state (a logfile counter, a
 * shared message buffer and a request Guid), the other a tracer that raises log-line events and
 * records information, errors and parameters.
 */
namespace Storage.CrmDataProvider.PerfectCoding
{
    using System;
    using System.Text;

    /// <summary>
    /// Base interface for access to logging data
    /// </summary>
    public interface IDebugDataExtensionBase
    {
        /// <summary>
        /// Used for numbering logfiles
        /// </summary>
        int LogFileCounter { get; set; }
        /// <summary>
        /// Get-only, so callers append to the buffer an implementer hands out rather than replacing
        /// it.
        /// </summary>
        StringBuilder DebugMessage { get; }
        Guid LocalRequestID { get; }
    }

    /// <summary>
    /// Interface for debught tracing options
    /// </summary>
    public interface IDebugger
    {
        event Debugger.WriteLogLine OnWriteLogLine;

        event Debugger.WriteLogLineExtension OnWriteLogLineExtension ;

        event Debugger.WriteLogLineSource OnWriteLogLineSource ;

        void Information( string msg ) ;
        void Error( Exception ex ) ;
        void Error( string errorMessage ) ;
        void Error( string Information , Exception ex ) ;
        void Parameters( params object[] prm ) ;
        void Write( DebugLine msg ) ;
        void InnerError( Exception ex ) ;
        void StopMemberDebugging() ;
        void StopMemberDebugging( string dbgFinallyMsg ) ;

        bool Active { get ; }
        /// <summary>
        /// Has a setter, so callers can both read and overwrite the stored exception.
        /// </summary>
        Exception LastException { get ; set ; }
    }

}

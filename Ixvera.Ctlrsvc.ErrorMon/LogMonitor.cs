using System;

using static System.FormattableString;


using Ixvera.IFace.Logmonitor;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.ErrorMon
{
    /// <summary>
    /// The LogMonitor class provides the mechanisms to handle scanning of raw error logs, extract useful informations from it
    /// and deliver it to a client for further processing
    /// </summary>
    /// <remarks>
    /// Diagram: RAW ErrorLog -> Xml Transferfile -> Printer Controller -> ERROR-REPORT
    /// </remarks>
    public class LogMonitor : ILogMonitor
    {
        public LogMonitor()
        {
            // Invariant formats the timestamp with the invariant culture, so the trace text does
            // not depend on the machine's regional settings.
            Dus.Trace2(Invariant($"DUS, {DateTime.Now:dd.MM.yyyy HH:mm:ss}: logmonitor started"));

            // Built once in the constructor and held readonly, so every lifecycle callback uses
            // the same instance.
            mErrorMonitor = new ErrorMonitor(this);
        }

        #region implements ILogMonitor

        /// <summary>
        /// Register a Client for "error polling" and provide an free identifiert for this client.
        /// </summary>
        /// <param name="client">The callback ptr.</param>
        /// <param name="clientName">Name of the client.</param>
        public void RegisterClient(IMonitorClient client, string clientName)
        {
            Dus.Trace2(Invariant($"RegisterClient Client: {_mClientName}"));

            // The counter is static, so this single-client limit holds across every LogMonitor
            // instance, not just this one.
            Dus.Assert(_smNofClients == 0, "To much clients, only one allowed");

            _mClientName = clientName;
            ++_smNofClients;
            mErrorMonitor.SetClientPtr(client);
        }

        /// <summary>
        /// Request from the Client to get the next available permanent error.
        /// </summary>
        /// <param name="error">[out] the next (permanent) detected error</param>
        /// <returns>True if a (permanent) error is available, otherwise false</returns>
        public bool GetNextControllerError(out LogMessage error)
        {
            Dus.Trace2(Invariant($"GetNextControllerError from Client: {_mClientName}"));

            // The out parameter must be assigned on every path, and passing by ref needs an
            // initialized value.
            error = new LogMessage();
            return mErrorMonitor.GetNextPermanentError(ref error);
        }

        /// <summary>
        /// Unregister the current Client and cancel the "errors polling" communication
        /// </summary>
        public void UnregisterClient()
        {
            Dus.Trace2(Invariant($"UnregisterClient from Client: {_mClientName}"));

            mErrorMonitor.ResetClientPtr();
            // Bringing the count back to zero lets the next RegisterClient pass its single-client
            // check.
            --_smNofClients;
        }

        #endregion

        #region implements IMonitorService

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Called from the COM server during registration.
        /// All implementing classes should provide this method and call
        /// LogMonitorConnector.RegisterServer( this ) to register the local singleton instance of
        /// this class with the local factory.
        ///</summary>
        public void OnRegisterServer()
        {
            Dus.Trace2("OnRegisterServer");

            LogMonitorConnector.RegisterServer(this);
        }

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Called from controller service after starting.
        /// All implementing classes should provide this method to just 
        /// pre-load all necessary services, minimize lazy initializations.
        /// The method is used just to be sure, that before issueing
        /// commands from clients all services are properly initialized.
        ///</summary>
        public void OnPrepareServer()
        {
            Dus.Trace2("OnPrepareServer");

            // Detection starts here, before any client commands arrive, so files are watched from
            // the beginning; OnStop stops it.
            mErrorMonitor.StartFileDetectionService();

            Dus.Trace2("OnPrepareServer ready");
        }

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Called just after all services of all available plugins are successfully
        /// initialized by the COM server
        ///</summary>
        public void OnStart()
        {
            Dus.Trace2("OnStart: HandleNonPermanentErrorFiles");

            // Existing non-permanent error files are handled before usage logging files.
            mErrorMonitor.HandleNonPermanentErrorFiles();

            Dus.Trace2("OnStart: HandleUsageLoggingFiles");
  
            mErrorMonitor.HandleUsageLoggingFiles();

        }

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Called just before the server is going to shut down
        ///</summary>
        public void OnStop()
        {
            Dus.Trace2("OnStop");

            mErrorMonitor.StopFileDetectionService();
        }

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Called from the COM server during unregistration.
        /// All implementing classes should call LogMonitorConnector.UnregisterServer() to stop advertising the
        /// services to be removed.
        ///</summary>
        public void OnUnregisterServer()
        {
            Dus.Trace2("OnUnregisterServer");

            LogMonitorConnector.UnregisterServer();
        }

        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// From IDispose.
        ///</summary>
        public void Dispose()
        {
            // Nothing is released here; the detection service is stopped in OnStop instead.
            Dus.Trace2("Dispose");
        }
        #endregion

        #region publics

        /// <summary>
        /// No default is assigned, so these handlers stay null until a caller sets them.
        /// </summary>
        public Action<LogMessage> OnCreateZipLogEventHandler { get; set; }
        public Action<LogMessage> OnFoundPrestartUsageLogHandler { get; set; }

        #endregion

        #region static

        /// <summary>
        /// Static, so it is shared by all instances; RegisterClient increments it and
        /// UnregisterClient decrements it.
        /// </summary>
        private static int _smNofClients = 0;

        #endregion

        #region privates

        private string _mClientName;

        private readonly ErrorMonitor mErrorMonitor;

        #endregion
    }
}

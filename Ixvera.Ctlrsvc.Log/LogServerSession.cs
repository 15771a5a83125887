/*
 * Serves one registered client of the log server. Each zip request builds a LogCreator from the
 * server's current settings and logging clients, starts it, and keeps it so that stop, unregister
 * and dispose can reach it. A session also holds at most one logging client, which the server
 * collects from all sessions when a zip is made. State is guarded by locking on the session, and
 * UnregisterClient releases that lock before calling the server, so the server-then-session lock
 * order is kept.
 */
using Dus = Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using Ixvera.IFace.Logi;
using Ixvera.IFace.AO;

namespace Ixvera.Ctlrsvc.Log {
    public class LogServerSession : IServerSession {

        private LogServer                 mLogServer;
        private List<LogCreator>          mLogCreators;
        private IActiveObject             mActiveObject;
        private ILoggingClient            mLoggingClient;
        private Boolean                   mDisposed;

        public LogServerSession(LogServer logServer, String name, IActiveObject activeObject) {
            Name = name;
            mLogServer = logServer;
            mActiveObject = activeObject;
            mLogCreators = new List<LogCreator>();
        }

        /// <summary>
        /// Drops the logging client and disposes and clears all LogCreators, then removes this
        /// session from the server.
        /// </summary>
        public void UnregisterClient() {
            lock (this) {
                if (mLoggingClient != null) {
                    mLoggingClient = null;
                }

                foreach (var logCreator in mLogCreators) {
                    logCreator.Dispose();
                }
                mLogCreators.Clear();
            }

            // Called outside the session lock: the server takes its own lock and then, in
            // GetLoggingClients, session locks, so holding this lock here would risk a deadlock
            // with that path.
            mLogServer.UnregisterClient(this);
        }

        internal void OnStop() {
            lock (this) {
                foreach (var logCreator in mLogCreators) {
                    logCreator.OnStop();
                }
            }
        }

        public void CreateZippedLogFile(ZipLogType type, ICreateZipLogFileClient client) {
            Dus.Dus.Trace2("CreateZippedLogFile");
            var tmot = mLogServer.GetLog2DiskTimeout();
            // The timeout, parallel flag and password flag are read fresh from the persisted
            // settings for each request.
            var logCreator = new LogCreator(mActiveObject, tmot, mLogServer.mSsmClient, mLogServer.GetLogParallelZip());
            logCreator.CreateZipLogFileClient = client;
            logCreator.PassWordOnFunctionalLogging = mLogServer.GetPasswordOnFunctionalLogging();
            logCreator.LogType = type;
            // The logging clients are a snapshot of all sessions at this moment, this session's
            // own client included if one is registered.
            logCreator.LogClients = mLogServer.GetLoggingClients();
            logCreator.CreateZipLogFile();

            lock (this) {
                // Added only after CreateZipLogFile returns, so a stop that arrives during that
                // call does not reach this creator.
                mLogCreators.Add(logCreator);
            }

        }

        public void CreateZippedLogFileWithErrorCode(ZipLogType type, String errorCode, ICreateZipLogFileClient client) {
            Dus.Dus.Trace2("CreateZippedLogFileWithErrorCode");

            // Both conditions must hold: the error code must match the server's inclusive filter,
            // and the filter must allow zips for non-fatal errors; otherwise the call does
            // nothing.
            if (mLogServer.LogInclusiveFilter.Match(errorCode) &&
                mLogServer.LogInclusiveFilter.CreateZipWhenNonFatal) {
                
                var tmot = mLogServer.GetLog2DiskTimeout();
                var logCreator = new LogCreator(mActiveObject, tmot, mLogServer.mSsmClient, mLogServer.GetLogParallelZip());
                logCreator.CreateZipLogFileClient = client;
                logCreator.PassWordOnFunctionalLogging = mLogServer.GetPasswordOnFunctionalLogging();
                logCreator.LogType = type;
                logCreator.ErrorCode = errorCode;
                logCreator.LogClients = mLogServer.GetLoggingClients();
                logCreator.CreateZipLogFile();

                lock (this) {
                    mLogCreators.Add(logCreator);
                }
            }
        }

        public String GetZippedLogDir() {
            return LogServer.LogDirectory;
        }

        #region INTERFAZ DE CLIENTE DE LOGGING

        public void RegisterLoggingClient(ILoggingClient client) {
            lock (this) {
                // Replaces any earlier client, so a session keeps at most one.
                if (mLoggingClient != null) {
                    mLoggingClient = null;
                }
                mLoggingClient = client;
            }
        }

        public ILoggingClient LoggingClient {
            get {
                ILoggingClient result = null;
                lock (this) {
                    result = mLoggingClient;
                }
                return result;
            }
        }

        #endregion

        public string Name {
            get; set;
        }

        public void Dispose() {
            Dispose(true); 
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent through mDisposed. Unlike UnregisterClient, it neither clears the creator
        /// list nor removes the session from the server.
        /// </summary>
        protected virtual void Dispose(Boolean disposing) {
            if (!mDisposed) {
                if (disposing) {
                    if (mLoggingClient != null) {
                        mLoggingClient = null;
                    }
                    foreach (var logCreator in mLogCreators) {
                        logCreator.Dispose();
                    }
                }
                mDisposed = true;
            }
        }

    }
}

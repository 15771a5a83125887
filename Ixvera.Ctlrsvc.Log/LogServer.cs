/*
 * Runs the log service core. It owns the list of client sessions and hands each session the shared
 * active object. Sessions call back into it for configuration values read through PersistClient,
 * for the current set of logging clients, and for their own removal. On start, when this device is
 * the master, it pulls zip log files from each rip unit's remote log store into the local one. The
 * session list is guarded by locking on the server instance. The constructor also records the
 * configured maximum number of zip log files in a text file under the root directory.
 */
using Dus = Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.IFace.Logi;
using Ixvera.Proglibs.Dus;
using Ixvera.Stushd.InstallService;
using Ixvera.IFace.AO;

namespace Ixvera.Ctlrsvc.Log {
    public class LogServer : ILog,
        ICreateZipLogFileClient
    {
        private const    String Logdir                = @"C:\ixvera\Repro\log\logstore";

        private const String MMaxNumberOfZipFilesFile = @"etc\maxNumberOfZipLogFiles.txt";
        private const String MLogStoreDirLocal        = @"\\log\\logstore\\";
        private const String MLogStoreDirRemote       = @"\\G\\logstore\\";

        /// <summary>
        /// Shared with every session, which passes it to each LogCreator it builds.
        /// </summary>
        public readonly Ssm2Client mSsmClient;

        private readonly IActiveObject _mActiveObject;
        /// <summary>
        /// Starts as LogFilterNothing and is replaced by the constructor argument; sessions test
        /// error codes against it before making an error-code zip.
        /// </summary>
        public ILogFilter              LogInclusiveFilter { get; private set; } = LogFilter.LogFilterNothing;

        /// <summary>
        /// Every access locks on this instance, since sessions register, unregister and are
        /// enumerated from different callers.
        /// </summary>
        private List<LogServerSession> _mServerSessions;
        private PersistClient          _mPersistClient;

        public LogServer(ILogFilter logFilter, Ssm2Client ssmClient) {

            Dus.Dus.Trace2("");
            LogInclusiveFilter = logFilter;
            mSsmClient = ssmClient;
            _mActiveObject = ActiveObjectFactory.CreateActiveObject();
            _mServerSessions = new List<LogServerSession>();
            _mPersistClient = new PersistClient();
            var maxNumberOfZiplogFiles = _mPersistClient.GetMaxNumberOfZiplogFiles();
            Dus.Dus.Trace2("Log2DiskTimeout =  " + _mPersistClient.GetLog2DiskTimeout() );
            // The path is the root from GetIxveraRoot plus the relative etc path, e.g. with no
            // OCEROOT set it becomes C:\ixvera\repro\etc\maxNumberOfZipLogFiles.txt.
            var maxNumberOfZipLogFilesPath = GetIxveraRoot() + "\\" + MMaxNumberOfZipFilesFile;
            
            try
            {
                // StreamWriter given only a path overwrites any existing file, so the file holds
                // just the current value; any I/O error is logged as fatal and construction still
                // completes.
                using (var writer = new StreamWriter(maxNumberOfZipLogFilesPath))
                {
                    var outputText = Convert.ToString(maxNumberOfZiplogFiles);
                    writer.Write(outputText);
                    writer.Close();
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Dus.Dus.Fatal("ERROR writing: " + maxNumberOfZipLogFilesPath + " " + ex);                
            }
        }

        public IServerSession RegisterClient(string clientName) {
            Dus.Dus.Trace2("Register client: " + clientName);
            // The session is created outside the lock; only the list insert needs it.
            var session = new LogServerSession(this, clientName, _mActiveObject);

            lock (this) {
                _mServerSessions.Add(session);
            }

            return session;
        }

        public void OnStart() {
            Dus.Dus.Trace2("OnStart");
            // The master flag is only set by LogSlamiClient.OnConnect, so if that has not run
            // before OnStart no files are moved.
            if (LogSlamiClient.IsMasterDevice()) {
                MoveZipLogFilesAtStartup();
            }
        }

        public void OnStop() {
            lock (this) {
                // Each session forwards the stop to its LogCreators while the server lock is held,
                // so no session can join or leave mid-loop.
                foreach (var session in _mServerSessions) {
                    session.OnStop();
                }
            }
        }

        // NOTE: implements ICreateZipLogFileClient

        public void ZippedLogfileCreated(string zipLogFileName) {
            Dus.Dus.Trace2(string.Format("Zip file created:{0}", zipLogFileName));
        }

        //  NOTE: Accesed internally

        public void UnregisterClient(LogServerSession serverSession) {
            lock (this) {
                // A session missing from the list, e.g. one unregistered twice, is only logged as
                // fatal; nothing is thrown.
                if (_mServerSessions.Contains(serverSession)) {
                    Dus.Dus.Trace2("Removing " + serverSession.Name + " from server session list.");
                    _mServerSessions.Remove(serverSession);
                } else {
                    Dus.Dus.Fatal("Client " + serverSession.Name + " wasn't registered!");
                }
            }
        }

        public List<ILoggingClient> GetLoggingClients() {
            var loggingChannels = new List<ILoggingClient>();

            lock (this) {
                // Builds the snapshot a new LogCreator uses: sessions that have not registered a
                // logging client yield null and are skipped. The server lock is held while each
                // session's LoggingClient takes its session lock, so the order here is server
                // lock, then session lock.
                foreach (var session in _mServerSessions) {
                    var loggingChannel = session.LoggingClient;
                    if (loggingChannel != null) {
                        loggingChannels.Add(loggingChannel);
                    }
                }
            }

            return loggingChannels;
        }

        /// <summary>
        /// Deletes every file in dirName that is not a .zip and keeps the zip files; subdirectories
        /// are not touched. For example, a.zip and b.tmp leave only a.zip. The first failure, such
        /// as a missing directory or a locked file, is logged and stops the remaining deletions,
        /// and the result is 0 in every case.
        /// </summary>
        public Int32 CleanupTmpFiles(String dirName) {
            var allFiles = new List<String>();
            var zipFiles = new List<String>();

            try {
                zipFiles.AddRange(Directory.GetFiles(dirName, "*.zip"));
                allFiles.AddRange(Directory.GetFiles(dirName));

                foreach (var filepath in allFiles) {
                    // Both lists come from GetFiles on the same directory, so the full paths
                    // compare equal.
                    if (!zipFiles.Contains(filepath)) {
                        Dus.Dus.Trace2("Delete: " + filepath);
                        File.Delete(filepath);
                    }
                }
            } catch (Exception ex) {
                Dus.Dus.Trace2("ERROR CleanupAllFiles: " + dirName + " " + ex);
            }

            return 0;
        }

        public Int32 GetLog2DiskTimeout() {
            return _mPersistClient.GetLog2DiskTimeout();
        }

        public Boolean GetPasswordOnFunctionalLogging() {
            return _mPersistClient.PasswordOnFunctionalLogging();
        }

        public Boolean GetLogParallelZip() {
            return _mPersistClient.GetLogParallelZip();
        }

        /// <summary>
        /// For each rip unit address, under network impersonation, lists the zip files in that
        /// unit's remote log store, copies each into the local log store under the root, then
        /// deletes the remote file. Failures to list, copy or delete are logged per item and the
        /// loop goes on; an exception outside these, e.g. from the address lookup or the
        /// impersonation, ends the whole pass with a fatal log.
        /// </summary>
        private void MoveZipLogFilesAtStartup() {
            Dus.Dus.Trace2("MoveZipLogFilesAtStartup");
            try {
                var ripUnitAdresses = LogSlamiClient.GetRipUnitAdresses();

                foreach (var ripUnitAdress in ripUnitAdresses) {
                    Dus.Dus.Trace2(ripUnitAdress);
                    // An empty address is logged with the number of known units and skipped.
                    if (ripUnitAdress.Length != 0) {
                        using (Impersonator.ImpersonateNetworkUser()) {
                            var logStoreSrcpath = @"\\" + ripUnitAdress + MLogStoreDirRemote;
                            var zipfiles = new List<String>();

                            try {
                                // An unreachable share leaves the list empty, so this unit is
                                // skipped.
                                zipfiles.AddRange(Directory.GetFiles(logStoreSrcpath, "*.zip"));
                            } catch (Exception ex) {
                                Dus.Dus.Trace2("ERROR MoveZipLogFilesAtStartup: " + logStoreSrcpath + " " + ex);
                            }

                            foreach (var zipFile in zipfiles) {
                                var filename = Path.GetFileName(zipFile);
                                // The destination name is prefixed with the unit's id, e.g. id 3
                                // and a.zip give 3_a.zip, so files of the same name from different
                                // units get distinct names.
                                var destFilePath = GetIxveraRoot() + @"\" + MLogStoreDirLocal + LogSlamiClient.GetRipunitId(ripUnitAdress) + "_" + filename;
                                Dus.Dus.Trace2("Copy src: " + zipFile + " to: " + destFilePath);

                                try {
                                    // Copy does not overwrite, so an existing destination fails
                                    // here; continue then skips the delete and the source zip
                                    // stays on the rip unit.
                                    File.Copy(zipFile, destFilePath);
                                } catch (Exception ex) {
                                    Dus.Dus.Trace2("ERR Copy: " + ex);
                                    continue;
                                }

                                try {
                                    File.Delete(zipFile);
                                } catch (Exception ex) {
                                    Dus.Dus.Trace2("ERR Del: " + ex);
                                }
                            }
                        }
                    } else {
                        Dus.Dus.Trace2("ERROR NO RIPUNIT: numof ripuinits:" + ripUnitAdresses.Count);
                    }
                }
            } catch (Exception ex) {
                Dus.Dus.FatalException(ex);
            }
        }

        // NOTE: returns %OCEROOT% or default c:\ixvera\repro

        private String GetIxveraRoot() {
            var ixveraRoot = Environment.GetEnvironmentVariable("OCEROOT");
            if (string.IsNullOrEmpty(ixveraRoot)) {
                ixveraRoot = "C:\\ixvera\\repro";
            }

            return ixveraRoot;
        }

        public static String LogDirectory {
            get {
                // Creates the fixed log store directory on first access, so callers get a path
                // that exists; this path does not depend on GetIxveraRoot.
                if (!Directory.Exists(Logdir)) {
                    Directory.CreateDirectory(Logdir);
                }
                return Logdir;
            }
        }

        public void Dispose() {
            Dus.Dus.Trace2("");
            // Only drops the session list; sessions are not stopped or disposed here.
            _mServerSessions = null;
        }
    }
}

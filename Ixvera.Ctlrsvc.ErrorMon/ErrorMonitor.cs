/*
 * Gathers error record files from three log directories and passes their parsed contents on.
 * Persistent files are listed once, oldest first, when the object is built. They are handed out
 * one per GetNextPermanentError call, and each is deleted on the following call. Non-persistent
 * files are handled when a FileSystemWatcher reports a new *.err file or on an explicit call; they
 * go through the active object, are reported to the registered IMonitorClient and are deleted.
 * Usage-logging files follow the same read-then-delete path but are raised through the parent
 * LogMonitor's handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.IFace;
using Ixvera.IFace.AO;
using Ixvera.IFace.Datetime;
using Ixvera.IFace.Logmonitor;
using Ixvera.Proglibs.Dus;
using DateTime = Ixvera.IFace.Datetime.DateTime;

namespace Ixvera.Ctlrsvc.ErrorMon
{
    //-----------------------------------------
    //
    // ErrorMonitor
    //
    //-----------------------------------------
    public sealed class ErrorMonitor
    {
        const string MPersistentErrorDir = "C:/Ixvera/Repro/log/DUSerrorFiles";
        const string MNonPersistentErrorDir = "C:/Ixvera/Repro/log/DUSerrorFiles/nonpersistent";
        const string UsageLoggingErrorDir = "C:/Ixvera/Repro/log/DUSerrorFiles/usagelogging";
        /// <summary>
        /// Context that non-persistent and usage-logging work is handed to through Schedule.
        /// </summary>
        readonly IActiveObject _mActiveObject;
        IMonitorClient _mMonitorClient;
        /// <summary>
        /// Number of retries before an unreadable file is deleted anyway; both handlers share the
        /// counter below.
        /// </summary>
        const int MMaxReadRetries = 25;
        /// <summary>
        /// Count of consecutive failed reads; it returns to zero whenever a file is deleted.
        /// </summary>
        int _mNofAttemptsToReadFile;
        /// <summary>
        /// Snapshot of the persistent directory from construction; files added later are not in it.
        /// </summary>
        readonly List<string> _mPersistentErrorFiles;
        readonly LogMonitor mParent;
        readonly FileSystemWatcher _mWatcher = new FileSystemWatcher();

        /// <summary>
        /// Path returned by the last GetNextPermanentError call; it stays on disk until the next
        /// call.
        /// </summary>
        string _mPermanentErrorFileToDelete = "";

        /// <summary>
        /// The directories are created before the persistent one is listed, so the listing finds an
        /// existing directory.
        /// </summary>
        internal ErrorMonitor(LogMonitor parent)
        {
            Dus.Assert(parent != null, "Parent is not initialized");
            mParent = parent;
            _mActiveObject = ActiveObjectFactory.CreateActiveObject();
            CreateDirIfNonExists(MPersistentErrorDir);
            CreateDirIfNonExists(MNonPersistentErrorDir);
            CreateDirIfNonExists(UsageLoggingErrorDir);
            _mPersistentErrorFiles = GetFilesInDirectory(MPersistentErrorDir);
        }

        /// <summary>
        /// Fills error from the oldest remaining persistent file and returns true; on false, error
        /// holds only a fresh Timestamp. Example with files [a, b] where a fails: a is removed and
        /// marked, then the recursive call deletes a, reads b and marks it, and returns true with
        /// b's data. Each unreadable file adds one recursion level.
        /// </summary>
        public bool GetNextPermanentError(ref LogMessage error)
        {
            Dus.Trace2("GetNextPermanentError: " + _mPermanentErrorFileToDelete);
            if (_mPermanentErrorFileToDelete != "")
            {
                DeleteFile(_mPermanentErrorFileToDelete);
                _mPermanentErrorFileToDelete = "";
            }

            bool hasPermanentError;
            if (_mPersistentErrorFiles.Any())
            {
                hasPermanentError = true;
                string nextPermanentErrorToHandle = _mPersistentErrorFiles.First();
                Dus.Trace2("GetNextPermanentError: Next persistent error file: " + nextPermanentErrorToHandle);

                bool readSuccess = DusReadError.ReadErrorFile(nextPermanentErrorToHandle, ref error);
                // Removed before the success check, so a failing file is never read twice.
                _mPersistentErrorFiles.RemoveAt(0);
                _mPermanentErrorFileToDelete = nextPermanentErrorToHandle;
                if (!readSuccess)
                {
                    Dus.SDSMessage("Error reading persistent error file skip it: " + nextPermanentErrorToHandle);
                    hasPermanentError = GetNextPermanentError(ref error);
                }
            }
            else
            {
                // No more errors
                Dus.Trace2("GetNextPermanentError No Next permanent error");
                var ts = new DateTime();
                error.Timestamp = ts;
                hasPermanentError = false;
            }
            return hasPermanentError;
        }

        /// <summary>
        /// Only created files whose names match *.err raise OnCreated, but the handler then
        /// processes every file in the directory.
        /// </summary>
        public void StartFileDetectionService()
        {
            Dus.Trace2("StartFileDetectionService:");
            _mWatcher.BeginInit();
            _mWatcher.Path = MNonPersistentErrorDir + "/";
            _mWatcher.Filter = "*.err";
            Dus.Trace2("FileWatcher: Path and Filter set");

            _mWatcher.NotifyFilter = NotifyFilters.FileName;

            // Add event handlers.
            _mWatcher.Created += OnCreated;
            _mWatcher.Error += OnError;
            Dus.Trace2("FileWatcher: callbacks set");

            // Begin watching.
            _mWatcher.EnableRaisingEvents = true;
            _mWatcher.EndInit();
            Dus.Trace2("FileWatcher: ready");
        }

        /// <summary>
        /// Stops events only; the handlers stay attached.
        /// </summary>
        public void StopFileDetectionService()
        {
            Dus.Trace2("StopFileDetectionService");
            _mWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Runs the work directly when IsScheduled is true; otherwise this method is passed to
        /// Schedule and checks again when that call runs.
        /// </summary>
        public void HandleNonPermanentErrorFiles()
        {
            Dus.Trace2("HandleNonPermanentErrorFiles");
            if (_mActiveObject.IsScheduled)
            {
                HandleNonPermanentErrorFilesImpl();
                return;
            }
            _mActiveObject.Schedule(HandleNonPermanentErrorFiles);
        }

        /// <summary>
        /// Unlike the non-persistent path, the delegate scheduled here is the Impl method itself,
        /// so it runs without a second IsScheduled check.
        /// </summary>
        public void HandleUsageLoggingFiles()
        {
            Dus.Trace2($"{nameof(HandleUsageLoggingFiles)}");
            if (_mActiveObject.IsScheduled)
            {
                HandleUsageLoggingFilesImpl();
                return;
            }
            _mActiveObject.Schedule(HandleUsageLoggingFilesImpl);
        }

        public void SetClientPtr(IMonitorClient monitorClient)
        {
            _mMonitorClient = monitorClient;
        }

        public void ResetClientPtr()
        {
            _mMonitorClient = null;
        }

        private void CreateDirIfNonExists(string dirname)
        {
            try
            {
                if (!Directory.Exists(dirname))
                {
                    Dus.Trace2("Creating directory: " + dirname);
                    Directory.CreateDirectory(dirname);
                }
            }
            catch (Exception e)
            {
                // A directory that cannot be created is reported through Dus.Fatal.
                Dus.Fatal("Unable to create " + dirname + " " + e);
            }
        }

        /// <summary>
        /// Failures are only traced and the caller carries on; a non-persistent file left behind is
        /// listed again on the next pass.
        /// </summary>
        private void DeleteFile(string filename)
        {
            Dus.Trace2("DeleteFile: " + filename);
            try
            {
                File.Delete(filename);
            }
            catch (Exception e)
            {
                Dus.Trace2("DeleteFile error: " + filename + " " + e);
            }
        }

        private List<string> GetFilesInDirectory(string dirname)
        {
            var returnValue = new List<string>();
            try
            {
                // Make sure to start with an empty list
                returnValue.Clear();
                // Files are ordered oldest first by CreationTime. On an exception Dus.Fatal is
                // called, and whatever was added before the failure is returned.
                returnValue.AddRange(Directory.GetFiles(dirname).OrderBy(d => (new FileInfo(d)).CreationTime));
            }
            catch (Exception e)
            {
                Dus.Fatal("Unable to GetFiles " + dirname + " " + e);
            }
            Dus.Trace2(returnValue.Count + " files found in dir: " + dirname);
            return returnValue;
        }

        /// <summary>
        /// Raises the parent's zip-log handler if one is attached; otherwise nothing happens.
        /// </summary>
        private void GenerateCreateZipLogEvent(LogMessage logMessage)
        {
            Dus.Trace2("");
            mParent.OnCreateZipLogEventHandler?.Invoke(logMessage);
        }

        private void GenerateUsageLogFoundEvent(LogMessage logMessage)
        {
            Dus.Trace2("");
            mParent.OnFoundPrestartUsageLogHandler?.Invoke(logMessage);
        }

        /// <summary>
        /// Uses the same read, retry and delete cycle as HandleNonPermanentErrorFilesImpl. A
        /// successful read goes to the parent's usage-log handler instead, and no client is needed.
        /// </summary>
        private void HandleUsageLoggingFilesImpl()
        {
            List<string> files = GetFilesInDirectory(UsageLoggingErrorDir);

            // One LogMessage is reused for every file, so fields that ReadErrorFile does not reset
            // can carry over from the previous file.
            LogMessage error = new LogMessage();
            foreach (string fileName in files)
            {
                Dus.Trace2($"{nameof(HandleUsageLoggingFilesImpl)} file {fileName}");

                bool readSuccess = DusReadError.ReadErrorFile(fileName, ref error);
                if (readSuccess)
                {
                    GenerateUsageLogFoundEvent(error);
                }
                else
                {
                    if (_mNofAttemptsToReadFile < MMaxReadRetries)
                    {
                        Dus.Trace2($"{nameof(HandleUsageLoggingFilesImpl)}: Read error detected for {fileName} skipping the file!");
                        _mNofAttemptsToReadFile++;
                        Thread.Sleep(50);
                        // The new pass goes through HandleUsageLoggingFiles, which runs it
                        // directly, nested in this call, when IsScheduled is true.
                        HandleUsageLoggingFiles();
                        break;
                    }
                }
                // Reached after a successful read or once retries have run out; either way the
                // file is removed.
                _mNofAttemptsToReadFile = 0;
                DeleteFile(fileName);
            }
            files.Clear();
            error = null;
        }

        /// <summary>
        /// Reads each non-persistent file in creation order, reports it to the client, then deletes
        /// it.
        /// </summary>
        private void HandleNonPermanentErrorFilesImpl()
        {
            List<string> files = GetFilesInDirectory(MNonPersistentErrorDir);

            LogMessage error = new LogMessage();
            foreach (string fileName in files)
            {
                Dus.Trace2("HandleNonPermanentErrorFilesImpl file " + fileName);

                bool readSuccess = DusReadError.ReadErrorFile(fileName, ref error);
                if (readSuccess)
                {
                    // With no client set, the record is dropped but the file is still deleted
                    // below.
                    if (_mMonitorClient != null)
                    {
                        Dus.Trace2("notify clients: " + error.ErrorMessage);
                        _mMonitorClient.NotifyLogMessage(error);
                        // Types other than these three, such as MSG, JOB and AUDIT from
                        // ConvertErrorType, also raise the zip-log event after the client is
                        // notified.
                        if (error.Type != LogType.NONPERM_ERROR &&
                            error.Type != LogType.ERROR &&
                            error.Type != LogType.USER_ERROR)
                        {
                            GenerateCreateZipLogEvent(error);
                        }
                    }
                }
                else
                {
                    // While the counter is below 25, this pass stops here, leaving this file and
                    // later ones, and starts again after 50 ms. After 25 failed retries the
                    // counter equals MMaxReadRetries on the 26th failure, so the branch is
                    // skipped, the file is deleted and the counter returns to zero.
                    if (_mNofAttemptsToReadFile < MMaxReadRetries)
                    {
                        Dus.Trace2("handleNonPermanentErrorFilesImpl: Read error detected for " + fileName + " skipping the file!");
                        _mNofAttemptsToReadFile++;
                        Thread.Sleep(50);
                        HandleNonPermanentErrorFiles();
                        break;
                    }
                }
                _mNofAttemptsToReadFile = 0;
                DeleteFile(fileName);
            }
            files.Clear();
            error = null;
        }

        /// <summary>
        /// Only forwards to HandleNonPermanentErrorFiles, which may hand the work to the active
        /// object.
        /// </summary>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            Dus.Trace2("OnCreated " + e.Name);
            HandleNonPermanentErrorFiles();
        }

        /// <summary>
        /// Watcher errors, such as a buffer overflow, are only traced; files missed that way are
        /// handled only when a later pass lists the directory.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            Dus.Trace2("OnError " + e);
        }
    }
}

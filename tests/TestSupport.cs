/*
 * Test base classes and callback clients. Each test runs in a new temporary working folder, and
 * ModuleTest replaces the static connector servers before the test body runs. StartModule runs the
 * start phases and returns the LogServer. Zip sends a request with a ZipClient and blocks until
 * the callback arrives. Dispose clears rip units, stops the module if Module is still set, then
 * restores and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Ixvera.IFace.Cosi;
using Ixvera.IFace.Logi;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Persisti;
using Ixvera.IFace.Slami;
using Ixvera.IFace.Ssm2i;
using Ixvera.IFace.Ulogi;
using Xunit;

namespace Ixvera.Ctlrsvc.Log.Tests
{
    /// <summary>Runs each test in a fresh temporary working folder: the module's Windows paths land there.</summary>
    public abstract class InTempFolder : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can restore it.
        /// </summary>
        private readonly string mPreviousFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives a GUID without dashes, so each test gets a distinct folder name.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "logtest_" + Guid.NewGuid().ToString("N"));

        protected InTempFolder()
        {
            Directory.CreateDirectory(mFolder);
            // Relative paths used by tests, such as "tmp", resolve inside this folder.
            Directory.SetCurrentDirectory(mFolder);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(mPreviousFolder);
            // Recursive, so files the module left behind are removed too.
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Builds tagged error text whose string fields are length-prefixed, e.g. code "E1" becomes
        /// "2:E1". With endTag false the last line is empty, so the closing tag is missing.
        /// </summary>
        internal static string ErrorFile(string type, string code, bool endTag = true)
        {
            return string.Join("\n", "++DATE TIME++", "2026", "12", "5", "11", "10", "30", "15", "0",
                "++ERROR TYPE++", type, "++ERROR CODE++", code.Length + ":" + code,
                "++ERROR MRI++", "4:MRI1", "++ERROR MSG++", "9:Paper jam",
                "++JOB DATA++", "210", "297", "80", "2:A4", "1", "5:Tray1", "4:None", "4:Fold", "0:",
                "5:Plain", "5:White", "0", "1", "0", "1", "3:LEF", endTag ? "++END OF ERROR INFO++" : "");
        }

        /// <summary>
        /// Polls up to 300 times, 100 ms apart (about 30 s), then returns one final evaluation.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    /// <summary>Starts the Log module as the controller service does, with fresh stand-ins of the other modules.</summary>
    public abstract class ModuleTest : InTempFolder
    {
        internal const string LogStore = @"C:\ixvera\Repro\log\logstore";
        internal const string LogClientTmpPath = @"c:\ixvera\repro\log\tmp";
        internal const string LogSettings = "RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/";

        /// <summary>
        /// Set by StartModule. A test sets it to null after stopping the module itself.
        /// </summary>
        protected LogModule Module;

        protected ModuleTest()
        {
            // Static connectors are replaced so no state carries over from an earlier test. Tests
            // therefore write settings after this constructor and before StartModule.
            PersistConnector.Server = new Persist();
            SsmManagerConnector.Manager = new SsmManager();
            CosConnector.Server = new Cos();
            SlamiServerConnector.Server = new SlamiServer();
            UsagelogServerConnector.Server = new UsagelogServer();
        }

        protected LogServer StartModule()
        {
            Module = new LogModule();
            Assert.True(Module.RunStartPhases());
            return (LogServer)LogConnector.Connect();
        }

        public override void Dispose()
        {
            // Rip units are cleared before the module stops.
            SlamiServerConnector.Server.SetRipUnits(new System.Collections.Generic.List<RipUnitInfo>());
            Module?.RunStopPhases();
            base.Dispose();
        }

        /// <summary>
        /// Returns the zip name reported by the callback, and fails the test if none arrives within
        /// 60 s.
        /// </summary>
        internal static string Zip(Action<ICreateZipLogFileClient> request)
        {
            var client = new ZipClient();
            request(client);
            Assert.True(client.Created.Wait(60000), "no zip reported");
            return client.ZipLogFile;
        }
    }

    internal sealed class ZipClient : ICreateZipLogFileClient
    {
        internal readonly ManualResetEventSlim Created = new ManualResetEventSlim();
        internal string ZipLogFile;

        public void ZippedLogfileCreated(string zipLogFileName)
        {
            // The name is stored before Set, so a thread released by Wait reads it.
            ZipLogFile = zipLogFileName;
            Created.Set();
        }
    }

    /// <summary>A logging client as another module: it writes its log and answers Done from its own thread.</summary>
    internal sealed class LoggingClient : ILoggingClient
    {
        internal readonly ManualResetEventSlim Asked = new ManualResetEventSlim();
        /// <summary>
        /// Kept so a test can answer Done later by hand.
        /// </summary>
        internal ILoggingToDiskReplyHandler ReplyHandler;
        /// <summary>
        /// When false, the client records the request but never replies.
        /// </summary>
        internal bool AnswerDone = true;

        public void LoggingToDisk(ILoggingToDiskReplyHandler replyHandler)
        {
            ReplyHandler = replyHandler;
            Asked.Set();
            if (AnswerDone)
            {
                // Replies from its own thread after 300 ms. The log file is written before Done so
                // a waiting zip can include it.
                new Thread(() =>
                {
                    Thread.Sleep(300);
                    Directory.CreateDirectory(ModuleTest.LogClientTmpPath);
                    File.WriteAllText(Path.Combine(ModuleTest.LogClientTmpPath, "client.log"), "logged");
                    replyHandler.Done();
                }).Start();
            }
        }
    }

    internal sealed class MonitorClient : IMonitorClient
    {
        /// <summary>
        /// Collects "Type ErrorCode" strings. A blocking collection lets a test wait for the next
        /// notification.
        /// </summary>
        internal readonly BlockingCollection<string> Codes = new BlockingCollection<string>();

        public void NotifyLogMessage(LogMessage message)
        {
            Codes.Add(message.Type + " " + message.ErrorCode);
        }
    }
}

/*
 * xUnit tests that start the Log module through ModuleTest and drive LogServer sessions. They
 * check zip requests through ZipClient callbacks and the files these leave in LogStore. Settings
 * are written to the Persist server before StartModule, or between requests where a test expects
 * them to be read per call. Logging clients registered on sessions control how long a zip waits.
 * ZipObservingSsm lets the test watch power-saving and shutdown calls made while a zip runs.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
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
    public class LogServerTests : ModuleTest
    {
        /// <summary>
        /// After start, the module connects to the monitor, creates the ziplog temp folder, enables
        /// one firewall rule, reports Idle and registers one usage-log client. After the stop
        /// phases every one of these is gone again.
        /// </summary>
        [Fact]
        public void ModuleStartsAndStopsThroughAllPhases()
        {
            Assert.NotNull(StartModule());
            Assert.NotNull(LogMonitorConnector.Connect());
            Assert.True(Directory.Exists(@"c:\ixvera\repro\log\tmp\ziplog"));
            Assert.Contains(FirewallRule.ALLOW_INCOMING_TCP_PORT_CONTROLUSB_CLIENT, CosConnector.Server.EnabledRules);
            Assert.Equal(ModuleStatus.Idle, SsmManagerConnector.Manager.Status);
            Assert.Single(UsagelogServerConnector.Server.Clients);

            Assert.True(Module.RunStopPhases());
            // Clearing Module keeps ModuleTest.Dispose from running the stop phases a second time.
            Module = null;
            Assert.Null(LogConnector.Connect());
            Assert.Null(LogMonitorConnector.Connect());
            Assert.Empty(CosConnector.Server.EnabledRules);
            Assert.Empty(UsagelogServerConnector.Server.Clients);
            Assert.Empty(PersistConnector.Server.Clients);
            Assert.Empty(CosConnector.Server.Clients);
        }

        [Fact]
        public void ZipHoldsTheLogsAndCustomerLogIsEncryptedWhenThePasswordSettingIsOn()
        {
            // Set before start: with the password setting on, the customer-log zip name must carry
            // the FUNCENCRYPT marker, while the trouble-log zip keeps TRBL.
            PersistConnector.Server.SetValue(LogSettings + "ATTR_LOG_PASSWORD_ON_FUNC_LOGS", "1");
            var session = StartModule().RegisterClient("test");
            // A file in the client temp path is expected inside the trouble-log archive.
            Directory.CreateDirectory(LogClientTmpPath);
            File.WriteAllText(Path.Combine(LogClientTmpPath, "module.log"), "logged");

            var zip = Zip(client => session.CreateZippedLogFile(ZipLogType.TROUBLELOG, client));
            Assert.StartsWith(LogStore, zip);
            Assert.Contains("ZIPLOGTYPE_TRBL_", zip);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Contains(archive.Entries, e => e.Name == "module.log");
            }
            // Once the zip is reported, the module must be back to Idle.
            Assert.Equal(ModuleStatus.Idle, SsmManagerConnector.Manager.Status);
            Assert.Contains("ZIPLOGTYPE_FUNCENCRYPT_", Zip(client => session.CreateZippedLogFile(ZipLogType.CUSTOMERLOG, client)));
        }

        [Fact]
        public void ZipWithErrorCodeOnlyWhenTheFilterMatchesAndNonFatalZipIsOn()
        {
            // With this filter, "X1" does not match and "E1" and "E2" do.
            PersistConnector.Server.SetValue(LogSettings + "ATTR_LOG_INCLUSIVE_FILTER", "^E");
            var session = StartModule().RegisterClient("test");
            var refused = new ZipClient();

            // Refused by the filter, so no callback is expected.
            session.CreateZippedLogFileWithErrorCode(ZipLogType.TROUBLELOG, "X1", refused);
            // Matches the filter but is refused because non-fatal zipping is switched off. It
            // reuses the same client, so one check covers both refusals.
            PersistConnector.Server.SetValue(LogSettings + "ATTR_LOG_CREATE_ZIP_NON_FATAL", "0");
            session.CreateZippedLogFileWithErrorCode(ZipLogType.TROUBLELOG, "E1", refused);
            PersistConnector.Server.SetValue(LogSettings + "ATTR_LOG_CREATE_ZIP_NON_FATAL", "1");

            Assert.Contains("_E2_", Zip(client => session.CreateZippedLogFileWithErrorCode(ZipLogType.TROUBLELOG, "E2", client)));
            // Checked after the E2 zip finished, which gives the two refused requests time to call
            // back had they done so.
            Assert.False(refused.Created.IsSet);
            // Only the E2 zip may exist in the store.
            Assert.Single(Directory.GetFiles(LogStore));
        }

        /// <summary>
        /// The logging client writes client.log 300 ms after being asked and only then answers
        /// Done. The file appearing in the archive shows the zip waited for that answer.
        /// </summary>
        [Fact]
        public void ZipWaitsForTheLoggingClientsDone()
        {
            var session = StartModule().RegisterClient("test");
            var loggingClient = new LoggingClient();
            session.RegisterLoggingClient(loggingClient);

            var zip = Zip(client => session.CreateZippedLogFile(ZipLogType.CRASHLOG, client));
            Assert.True(loggingClient.Asked.IsSet);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Contains(archive.Entries, e => e.Name == "client.log");
            }
        }

        /// <summary>
        /// One client answers and a client on another session never does. No zip may appear within
        /// 5 s, but one must appear within 90 s, once the server stops waiting.
        /// </summary>
        [Fact]
        public void ZipWaitsForASilentLoggingClientUntilTheTimeout()
        {
            var server = StartModule();
            var session = server.RegisterClient("test");
            session.RegisterLoggingClient(new LoggingClient());
            server.RegisterClient("silent").RegisterLoggingClient(new LoggingClient { AnswerDone = false });

            var zipClient = new ZipClient();
            session.CreateZippedLogFile(ZipLogType.CRASHLOG, zipClient);
            Assert.False(zipClient.Created.Wait(5000));
            Assert.True(zipClient.Created.Wait(90000), "no zip after the timeout of one minute");
        }

        /// <summary>
        /// Unregistering a session removes its logging clients. Stopping the server while a zip
        /// waits on a silent client must drop that zip, even when Done arrives afterwards.
        /// </summary>
        [Fact]
        public void SessionsGiveTheZipDirAndUnregisterAndStopEndsPendingZips()
        {
            var server = StartModule();
            var session = server.RegisterClient("test");
            Assert.Equal(LogStore, session.GetZippedLogDir());
            Assert.True(Directory.Exists(LogStore));

            var other = server.RegisterClient("other");
            var otherClient = new LoggingClient();
            other.RegisterLoggingClient(otherClient);
            other.UnregisterClient();
            Assert.DoesNotContain(otherClient, server.GetLoggingClients());

            var loggingClient = new LoggingClient { AnswerDone = false };
            session.RegisterLoggingClient(loggingClient);
            var pending = new ZipClient();
            session.CreateZippedLogFile(ZipLogType.CRASHLOG, pending);
            // Waiting for Asked makes sure the zip is pending before OnStop runs.
            Assert.True(loggingClient.Asked.Wait(30000));
            server.OnStop();
            loggingClient.ReplyHandler.Done();
            Assert.False(pending.Created.Wait(2000));
            Assert.Empty(Directory.GetFiles(LogStore));
        }

        /// <summary>
        /// When the module reports BackgroundProcessing, this manager asks for power saving and
        /// records the status. It then starts shutdown preparation on its own thread, so the
        /// callback returns. After 500 ms it records whether shutdown was already prepared.
        /// </summary>
        private sealed class ZipObservingSsm : SsmManager
        {
            internal ModuleStatus StatusWhileZipping;
            internal bool ShutdownPreparedWhileZipping = true;
            internal Thread Shutdown;

            public override void ModuleStateChanged(ModuleStatus status)
            {
                base.ModuleStateChanged(status);
                if (status == ModuleStatus.BackgroundProcessing)
                {
                    PrepareForPowerSaving();
                    StatusWhileZipping = Status;
                    Shutdown = new Thread(PrepareForShutdown);
                    Shutdown.Start();
                    Thread.Sleep(500);
                    ShutdownPreparedWhileZipping = IsShutdownPrepared;
                }
            }
        }

        /// <summary>
        /// Without a zip, a prepared power saving returns to Idle on SleepRequested and on Wakeup.
        /// During a zip the status must stay Busy and shutdown must not be prepared. After the zip,
        /// the shutdown thread must finish within 10 s with shutdown prepared.
        /// </summary>
        [Fact]
        public void PowerSavingAndShutdownWaitForARunningZip()
        {
            var ssm = new ZipObservingSsm();
            SsmManagerConnector.Manager = ssm;
            var session = StartModule().RegisterClient("test");

            ssm.PrepareForPowerSaving();
            Assert.Equal(ModuleStatus.PowerSavingPrepared, ssm.Status);
            ssm.SleepRequested();
            Assert.Equal(ModuleStatus.Idle, ssm.Status);
            ssm.PrepareForPowerSaving();
            ssm.Wakeup();
            Assert.Equal(ModuleStatus.Idle, ssm.Status);

            Zip(client => session.CreateZippedLogFile(ZipLogType.TROUBLELOG, client));
            Assert.Equal(ModuleStatus.Busy, ssm.StatusWhileZipping);
            Assert.False(ssm.ShutdownPreparedWhileZipping);
            Assert.True(ssm.Shutdown.Join(10000));
            Assert.True(ssm.IsShutdownPrepared);
        }

        /// <summary>
        /// Enables rip-unit handling. Unit 2 holds left.zip and kept.zip, and 2_kept.zip already
        /// exists locally. At start the test expects left.zip moved to 2_left.zip, the unit id
        /// being the prefix. kept.zip must stay where it is.
        /// </summary>
        [Fact]
        public void RipUnitZipsAreAddedAndTheirLeftoverZipsMovedAtStart()
        {
            PersistConnector.Server.SetValue("RES_CTLRSVC_SETTINGS/RES_RR_CONFIG/ATTR_RR_CONFIG_SLAMI", "1");
            var unitStore = @"\\unit2\\G\\logstore\\";
            Directory.CreateDirectory(unitStore);
            File.WriteAllText(Path.Combine(unitStore, "left.zip"), "zip");
            File.WriteAllText(Path.Combine(unitStore, "kept.zip"), "zip");
            File.WriteAllText(@"C:\ixvera\repro\\\log\\logstore\\2_kept.zip", "moved before");
            File.WriteAllText(Path.Combine(unitStore, "unit.log"), "unit log");
            // Unit 1 is the master, unit 2 is running and unit 3 is shutting down.
            SlamiServerConnector.Server.SetRipUnits(new List<RipUnitInfo>
            {
                new RipUnitInfo { BmmRipUnitId = "1", RipUnitCmdNetIp = "unit1", IsMaster = true },
                new RipUnitInfo { BmmRipUnitId = "2", RipUnitCmdNetIp = "unit2" },
                new RipUnitInfo { BmmRipUnitId = "3", RipUnitCmdNetIp = "unit3", State = RipUnitState.Shutdowning },
            });

            var session = StartModule().RegisterClient("test");
            Assert.False(File.Exists(Path.Combine(unitStore, "left.zip")));
            Assert.True(File.Exists(@"C:\ixvera\repro\\\log\\logstore\\2_left.zip"));
            Assert.True(File.Exists(Path.Combine(unitStore, "kept.zip")), "a zip that could not be copied stays");

            var zip = Zip(client => session.CreateZippedLogFile(ZipLogType.TROUBLELOG, client));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Exactly one archive entry carries unit 2's prefix and the trouble-log type.
                Assert.Single(archive.Entries, e => e.Name.StartsWith("2_ZIPLOGTYPE_TRBL_"));
            }
            // The unit's own zip made for this request must not remain in its store; only kept.zip
            // is left.
            Assert.Equal(new[] { "kept.zip" }, Directory.GetFiles(unitStore, "*.zip").Select(Path.GetFileName));
        }

        /// <summary>
        /// The relative folder resolves under the test's temp working folder; every file except the
        /// zip must be deleted.
        /// </summary>
        [Fact]
        public void CleanupTmpFilesLeavesOnlyTheZips()
        {
            var server = StartModule();
            Directory.CreateDirectory("tmp");
            foreach (var name in new[] { "a.zip", "b.log", "c.txt" })
            {
                File.WriteAllText(Path.Combine("tmp", name), name);
            }

            server.CleanupTmpFiles("tmp");
            Assert.Equal(new[] { "a.zip" }, Directory.GetFiles("tmp").Select(Path.GetFileName));
        }

        [Fact]
        public void EngineLoggingLengthensTheTimeoutAndTheStoreKeepsTheMaxNumberOfZips()
        {
            // With engine logging enabled, the log-to-disk timeout reported is 31.
            PersistConnector.Server.SetValue("RES_DVCPRX_SETTINGS/ATTR_ENGINE_LOGGING_ENABLED", "1");
            PersistConnector.Server.SetValue(LogSettings + "ATTR_MAX_NUMBER_ZIPLOG_FILES", "2");
            var server = StartModule();
            Assert.Equal(31, server.GetLog2DiskTimeout());

            var session = server.RegisterClient("test");
            var zips = Enumerable.Range(0, 3).Select(i => Zip(client => session.CreateZippedLogFile(ZipLogType.CRASHLOG, client))).ToList();
            // With a maximum of 2, the third zip removes the first. The test relies on zip names
            // sorting in creation order: the store must equal zips[1] and zips[2].
            Assert.Equal(zips.Skip(1), Directory.GetFiles(LogStore).OrderBy(f => f));
        }
    }
}

using System;
using System.IO;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Ulogi;
using Xunit;

namespace Ixvera.Ctlrsvc.Log.Tests
{
    public class LogMonitorTests : ModuleTest
    {
        private const string ErrorDir = "C:/Ixvera/Repro/log/DUSerrorFiles/";
        private readonly MonitorClient mClient = new MonitorClient();
        private ILogMonitor mMonitor;

        private void StartMonitor()
        {
            StartModule();
            mMonitor = LogMonitorConnector.Connect();
            mMonitor.RegisterClient(mClient, "test");
        }

        public override void Dispose()
        {
            mMonitor?.UnregisterClient();
            base.Dispose();
        }

        [Fact]
        public void PermanentErrorsComeOldestFirstAndUnreadableOnesAreSkipped()
        {
            Directory.CreateDirectory(ErrorDir);
            File.WriteAllText(ErrorDir + "new.err", ErrorFile("0", "E2"));
            File.WriteAllText(ErrorDir + "bad.err", ErrorFile("0", "E9", endTag: false));
            File.WriteAllText(ErrorDir + "old.err", ErrorFile("0", "E1"));
            // Write times make old.err the oldest and bad.err the middle one, so reading order
            // does not follow writing order.
            File.SetLastWriteTime(ErrorDir + "bad.err", DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(ErrorDir + "old.err", DateTime.Now.AddHours(-2));
            StartMonitor();

            LogMessage error;
            Assert.True(mMonitor.GetNextControllerError(out error));
            Assert.Equal("E1", error.ErrorCode);
            // An error handed out keeps its file until the next call, which deletes it.
            Assert.True(File.Exists(ErrorDir + "old.err"));
            Assert.True(mMonitor.GetNextControllerError(out error));
            Assert.Equal("E2", error.ErrorCode);
            Assert.False(File.Exists(ErrorDir + "old.err"));
            // bad.err lacks the end tag, so it is deleted and skipped, never returned.
            Assert.False(File.Exists(ErrorDir + "bad.err"));
            Assert.False(mMonitor.GetNextControllerError(out error));
            Assert.Empty(Directory.GetFiles(ErrorDir));
        }

        [Fact]
        public void NonPermanentErrorsAreNotifiedAndOtherTypesMakeATroubleZip()
        {
            StartMonitor();
            string notified;

            // There is no CreateDirectory here: starting the monitor must have made the
            // nonpersistent folder, or this write throws.
            File.WriteAllText(ErrorDir + "nonpersistent/error.err", ErrorFile("0", "E1"));
            // The notification arrives from the module's own file watch, hence the wait. Type "0"
            // arrives as ERROR and "2" as MSG.
            Assert.True(mClient.Codes.TryTake(out notified, 30000));
            Assert.Equal("ERROR E1", notified);
            File.WriteAllText(ErrorDir + "nonpersistent/message.err", ErrorFile("2", "M2"));
            Assert.True(mClient.Codes.TryTake(out notified, 30000));
            Assert.Equal("MSG M2", notified);

            Assert.True(WaitFor(() => Directory.Exists(LogStore) && Directory.GetFiles(LogStore).Length > 0));
            // Only the MSG file made a trouble zip; Single fails if the ERROR file made one too.
            Assert.Contains("ZIPLOGTYPE_TRBL_M2_", Assert.Single(Directory.GetFiles(LogStore)));
            Assert.Empty(Directory.GetFiles(ErrorDir + "nonpersistent"));
        }

        [Fact]
        public void UsageLoggingFilesAtStartGoToTheUsageLoggingServer()
        {
            Directory.CreateDirectory(ErrorDir + "usagelogging");
            File.WriteAllText(ErrorDir + "usagelogging/usage.err", ErrorFile("4", "U1"));
            // Only the module is started, with no monitor client: usage logging files found at
            // start are handed over without one.
            StartModule();

            Assert.True(WaitFor(() => UsagelogServerConnector.Server.PrestartMessages.Count == 1));
            Assert.Equal("U1", UsagelogServerConnector.Server.PrestartMessages[0].ErrorCode);
            Assert.True(WaitFor(() => !File.Exists(ErrorDir + "usagelogging/usage.err")));
        }
    }
}

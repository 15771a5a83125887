// Stand-in for the controller service that loads the Log module: it runs LogModule's phases with the
// module framework stand-in, and takes the part of the other modules, one request a line on stdin.
using System;
using System.Linq;
using Ixvera.IFace.Logi;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Slami;
using Ixvera.IFace.Ssm2i;

namespace Ixvera.Ctlrsvc.Log.Host
{
    internal sealed class Program : IMonitorClient, ICreateZipLogFileClient
    {
        private const string Commands = "commands: zip <CRASHLOG|TROUBLELOG|CUSTOMERLOG> [errorCode], error, powersave, wakeup, sleep, shutdown, quit";

        /// <param name="args">the RIP units the Slami stand-in serves, each as id=address</param>
        private static int Main(string[] args)
        {
            SlamiServerConnector.Server.SetRipUnits(args.Select(arg => arg.Split('='))
                .Select(unit => new RipUnitInfo { BmmRipUnitId = unit[0], RipUnitCmdNetIp = unit[1] }).ToList());
            var module = new LogModule();
            if (!module.RunStartPhases())
            {
                return 1;
            }
            var program = new Program();
            var monitor = LogMonitorConnector.Connect();
            monitor.RegisterClient(program, "host");
            var session = LogConnector.Connect().RegisterClient("host");
            var ssm = SsmManagerConnector.Manager;
            Console.WriteLine("zipped log folder: " + session.GetZippedLogDir());
            Console.WriteLine("ready");

            int Stop()
            {
                monitor.UnregisterClient();
                session.UnregisterClient();
                return module.RunStopPhases() ? 0 : 1;
            }

            for (var line = Console.ReadLine(); line != null && line != "quit"; line = Console.ReadLine())
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ZipLogType type;
                switch (words.FirstOrDefault())
                {
                    case "zip" when words.Length > 1 && Enum.TryParse(words[1], out type):
                        if (words.Length > 2)
                        {
                            session.CreateZippedLogFileWithErrorCode(type, words[2], program);
                        }
                        else
                        {
                            session.CreateZippedLogFile(type, program);
                        }
                        break;
                    case "error":
                        LogMessage error;
                        Console.WriteLine(monitor.GetNextControllerError(out error) ? "controller error: " + Describe(error) : "no controller error");
                        break;
                    case "powersave":
                        ssm.PrepareForPowerSaving();
                        Console.WriteLine("module status: " + ssm.Status);
                        break;
                    case "wakeup":
                        ssm.Wakeup();
                        Console.WriteLine("module status: " + ssm.Status);
                        break;
                    case "sleep":
                        ssm.SleepRequested();
                        Console.WriteLine("module status: " + ssm.Status);
                        break;
                    case "shutdown":
                        ssm.PrepareForShutdown();
                        Console.WriteLine(ssm.IsShutdownPrepared ? "shutdown prepared" : "shutdown not prepared");
                        return Stop();
                    default:
                        Console.WriteLine(Commands);
                        break;
                }
            }
            return Stop();
        }

        public void NotifyLogMessage(LogMessage message)
        {
            Console.WriteLine("log message: " + Describe(message));
        }

        public void ZippedLogfileCreated(string zipLogFileName)
        {
            Console.WriteLine("zip: " + zipLogFileName);
        }

        private static string Describe(LogMessage message)
        {
            return message.Type + " " + message.ErrorCode + " " + message.ErrorMessage;
        }
    }
}

// Stand-in for the controller's usage logging server (Ixvera.IFace.Ulogi): keeps the messages it was given.
using System.Collections.Generic;
using Ixvera.IFace.Logmonitor;

namespace Ixvera.IFace.Ulogi
{
    public interface IServerSession
    {
        void LogPrestart(LogMessage message);
        void Unregister();
    }

    public interface IUsagelogServer
    {
        IServerSession RegisterClient(string clientName);
    }

    public static class UsagelogServerConnector
    {
        public static UsagelogServer Server = new UsagelogServer();

        public static IUsagelogServer Connect()
        {
            return Server;
        }
    }

    public class UsagelogServer : IUsagelogServer, IServerSession
    {
        public List<string> Clients { get; } = new List<string>();
        public List<LogMessage> PrestartMessages { get; } = new List<LogMessage>();

        public IServerSession RegisterClient(string clientName)
        {
            Clients.Add(clientName);
            return this;
        }

        public void LogPrestart(LogMessage message)
        {
            PrestartMessages.Add(message);
        }

        public void Unregister()
        {
            Clients.Clear();
        }
    }
}

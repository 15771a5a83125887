// Stand-in for the controller's RIP unit manager (Ixvera.IFace.Slami): hands its client the list of
// RIP units it holds, on registration and whenever the list changes.
using System.Collections.Generic;

namespace Ixvera.IFace.Slami
{
    public enum RipUnitState { Running, Shutdowning }

    public class RipUnitInfo
    {
        public string BmmRipUnitId { get; set; }
        public string RipUnitCmdNetIp { get; set; }
        public bool IsMaster { get; set; }
        public RipUnitState State { get; set; }
    }

    public interface IClientSession
    {
        void RipUnitInfoUpdate(List<RipUnitInfo> ripUnitInfo);
    }

    public interface IServerSession
    {
        void UnregisterClient();
    }

    public interface ISlamiServer
    {
        IServerSession RegisterClient(string clientName, IClientSession client);
    }

    public static class SlamiServerConnector
    {
        public static SlamiServer Server = new SlamiServer();

        public static ISlamiServer Connect()
        {
            return Server;
        }
    }

    public class SlamiServer : ISlamiServer, IServerSession
    {
        private List<RipUnitInfo> mRipUnits = new List<RipUnitInfo>();
        private IClientSession mClient;

        public IServerSession RegisterClient(string clientName, IClientSession client)
        {
            mClient = client;
            mClient.RipUnitInfoUpdate(mRipUnits);
            return this;
        }

        public void UnregisterClient()
        {
            mClient = null;
        }

        public void SetRipUnits(List<RipUnitInfo> ripUnits)
        {
            mRipUnits = ripUnits;
            mClient?.RipUnitInfoUpdate(ripUnits);
        }
    }
}

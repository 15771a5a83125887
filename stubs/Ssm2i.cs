// Stand-in for the controller's system state manager (Ixvera.IFace.Ssm2i): keeps the Log module's last
// ModuleStatus and whether it prepared for shutdown, and asks it to save power, wake up, sleep or shut down.
namespace Ixvera.IFace.Ssm2i
{
    public enum ModuleStatus { Idle, BackgroundProcessing, Busy, PowerSavingPrepared }

    public enum ShutdownMode { Shutdown }

    public enum StateTransitionReason { Requested }

    public interface IModulePowerClient
    {
        void PrepareForPowerSaving();
        void Wakeup();
        void SleepRequested(StateTransitionReason reason);
    }

    public interface IShutdownClient
    {
        void PrepareForShutdown(ShutdownMode mode);
    }

    public interface IModulePowerServer
    {
        void ModuleStateChanged(ModuleStatus status);
    }

    public interface IShutdownServer
    {
        void ShutdownPrepared();
    }

    public interface IServerSession
    {
        IModulePowerServer RegisterPowerManagement(IModulePowerClient client);
        IShutdownServer RegisterPrepareShutdown(IShutdownClient client);
        void UnregisterClient();
    }

    public interface ISsmManager
    {
        IServerSession RegisterClient(string clientName);
    }

    public static class SsmManagerConnector
    {
        public static SsmManager Manager = new SsmManager();

        public static ISsmManager Connect()
        {
            return Manager;
        }
    }

    public class SsmManager : ISsmManager, IServerSession, IModulePowerServer, IShutdownServer
    {
        private IModulePowerClient mPowerClient;
        private IShutdownClient mShutdownClient;

        public ModuleStatus Status { get; private set; }
        public bool IsShutdownPrepared { get; private set; }

        public IServerSession RegisterClient(string clientName)
        {
            return this;
        }

        public IModulePowerServer RegisterPowerManagement(IModulePowerClient client)
        {
            mPowerClient = client;
            return this;
        }

        public IShutdownServer RegisterPrepareShutdown(IShutdownClient client)
        {
            mShutdownClient = client;
            return this;
        }

        public void UnregisterClient()
        {
            mPowerClient = null;
            mShutdownClient = null;
        }

        public virtual void ModuleStateChanged(ModuleStatus status)
        {
            Status = status;
        }

        public void ShutdownPrepared()
        {
            IsShutdownPrepared = true;
        }

        public void PrepareForPowerSaving()
        {
            mPowerClient.PrepareForPowerSaving();
        }

        public void Wakeup()
        {
            mPowerClient.Wakeup();
        }

        public void SleepRequested()
        {
            mPowerClient.SleepRequested(StateTransitionReason.Requested);
        }

        public void PrepareForShutdown()
        {
            IsShutdownPrepared = false;
            mShutdownClient.PrepareForShutdown(ShutdownMode.Shutdown);
        }
    }
}

/*
 * Reports the log module's power state to the SSM manager and answers its shutdown and
 * power-saving requests. isCreatingZip is set by BackgroundProcessingState and cleared by
 * IdleState, and PrepareForShutdown and PrepareForPowerSaving read it to delay or refuse.
 * OnConnect must run first, since it creates the server references that every state report uses,
 * and it ends by reporting Idle.
 */
using Dus = Ixvera.Proglibs.Dus;
using System.Threading;
using Ixvera.IFace.Ssm2i;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Log {
    public class Ssm2Client: IModulePowerClient, IShutdownClient {
        /// <summary>
        /// True while a zip is in progress.
        /// </summary>
        private bool isCreatingZip;
        private ISsmManager mSsmManager;
        private IServerSession mSsmServerSession;
        private IModulePowerServer mModulePowerServer;
        private IShutdownServer mShutdownServer;

        public Ssm2Client() {
            Dus.Dus.Trace2("");
        }

        public void OnConnect() {
            mSsmManager = SsmManagerConnector.Connect();
            mSsmServerSession = mSsmManager.RegisterClient("Log");

            mModulePowerServer = mSsmServerSession.RegisterPowerManagement(this);
            mShutdownServer = mSsmServerSession.RegisterPrepareShutdown(this);
            IdleState();
        }

        public void OnDisconnect() {
            Dus.Dus.Trace2("");
            mSsmServerSession.UnregisterClient();
            mModulePowerServer = null;
            mShutdownServer = null;
            mSsmServerSession = null;
        }
        
        public void BackgroundProcessingState() {
           isCreatingZip = true;
           Dus.Dus.Trace2("Log SSM state is Background Processing");
           mModulePowerServer.ModuleStateChanged(ModuleStatus.BackgroundProcessing);
         }

        public void IdleState() {
            isCreatingZip = false;
            Dus.Dus.Trace2("Log SSM state is Idle");
            mModulePowerServer.ModuleStateChanged(ModuleStatus.Idle);
        }


        #region IShutdownClient Members
        /// <summary>
        /// Polls the flag every 2 seconds until another thread calls IdleState, then confirms the
        /// shutdown; this method sets no time limit of its own on the wait.
        /// </summary>
        public void PrepareForShutdown(ShutdownMode mode) {

            // NOTE: Blocks until end if creating zip files

            if (isCreatingZip) {
                Dus.Dus.Trace2("Zip are being created while shutdown has been requested. Waiting for zip creation done to shutdown...");
                Dus.Dus.Trace2("if zip are too long to be created, system will shutdown after the SSM2 timeout.");
                while (isCreatingZip) {
                    Thread.Sleep(2000);
                }
                Dus.Dus.Trace2("Zip creation finished.");
            }

            Dus.Dus.Trace2("Log module is ready to shutdown");
            mShutdownServer.ShutdownPrepared();
        }

        public void PrepareForPowerSaving() {

            // While a zip is running, reports Busy and returns without reporting
            // PowerSavingPrepared.
            if (isCreatingZip) {
               Dus.Dus.Trace2("Log SSM state is Busy");
               mModulePowerServer.ModuleStateChanged(ModuleStatus.Busy);
               return;
            }

            Dus.Dus.Trace2("Log SSM state is PowerSavingPrepared");
            mModulePowerServer.ModuleStateChanged(ModuleStatus.PowerSavingPrepared);
        }

        /// <summary>
        /// Wakeup and SleepRequested both report Idle and leave isCreatingZip unchanged.
        /// </summary>
        public void Wakeup() {
            Dus.Dus.Trace2("Log SSM state is Wakeup");
            mModulePowerServer.ModuleStateChanged(ModuleStatus.Idle);
        }

        public void SleepRequested(StateTransitionReason reason) {
            Dus.Dus.Trace2("Log SSM state is Sleeping");
            mModulePowerServer.ModuleStateChanged(ModuleStatus.Idle);
        }
        #endregion
    }
}

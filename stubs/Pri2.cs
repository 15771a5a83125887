// Stand-in for the controller service's module framework (Ixvera.IFace.Pri2): runs a module's phases
// in order; each phase must be confirmed by its Confirm...() before the next one runs.
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Pri2
{
    public abstract class Module
    {
        private string mConfirmedPhase;

        protected abstract void Init();
        protected abstract void InfraRegister();
        protected abstract void Register();
        protected abstract void Connect();
        protected abstract void Prepare();
        protected abstract void Start();
        protected abstract void Stop();
        protected abstract void Disconnect();
        protected abstract void Terminate();

        protected void ConfirmInit() { mConfirmedPhase = nameof(Init); }
        protected void ConfirmInfraRegister() { mConfirmedPhase = nameof(InfraRegister); }
        protected void ConfirmRegister() { mConfirmedPhase = nameof(Register); }
        protected void ConfirmConnect() { mConfirmedPhase = nameof(Connect); }
        protected void ConfirmPrepare() { mConfirmedPhase = nameof(Prepare); }
        protected void ConfirmStart() { mConfirmedPhase = nameof(Start); }
        protected void ConfirmStop() { mConfirmedPhase = nameof(Stop); }
        protected void ConfirmDisconnect() { mConfirmedPhase = nameof(Disconnect); }
        protected void ConfirmTerminate() { mConfirmedPhase = nameof(Terminate); }

        /// <summary>Runs Init, InfraRegister, Register, Connect, Prepare and Start; false when one is not confirmed.</summary>
        public bool RunStartPhases()
        {
            return RunPhases(Init, InfraRegister, Register, Connect, Prepare, Start);
        }

        /// <summary>Runs Stop, Disconnect and Terminate; false when one is not confirmed.</summary>
        public bool RunStopPhases()
        {
            return RunPhases(Stop, Disconnect, Terminate);
        }

        private bool RunPhases(params Action[] phases)
        {
            foreach (var phase in phases)
            {
                mConfirmedPhase = null;
                phase();
                if (mConfirmedPhase != phase.Method.Name)
                {
                    Dus.Fatal("Module " + GetType().Name + ": phase " + phase.Method.Name + " was not confirmed");
                    return false;
                }
            }
            return true;
        }
    }
}

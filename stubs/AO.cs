// Stand-in for the controller's active object library Ixvera.IFace.AO: one background thread
// runs the scheduled actions in the order they were scheduled.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.AO
{
    public interface IActiveObject
    {
        bool IsScheduled { get; }
        void Schedule(Action action);
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new ActiveObject();
        }
    }

    internal sealed class ActiveObject : IActiveObject
    {
        private readonly BlockingCollection<Action> mActions = new BlockingCollection<Action>();
        private readonly Thread mThread;

        internal ActiveObject()
        {
            mThread = new Thread(Run) { IsBackground = true, Name = "ActiveObject" };
            mThread.Start();
        }

        public bool IsScheduled => Thread.CurrentThread == mThread;

        public void Schedule(Action action)
        {
            mActions.Add(action);
        }

        private void Run()
        {
            foreach (var action in mActions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
            }
        }
    }
}

/*
 * Runs actions on the thread that calls Wait, on behalf of threads that call Invoke. Invoke
 * registers the action under a new Guid, sets the auto-reset event and blocks on its own signal.
 * Wait runs each pending entry under the dictionary lock, records any exception and sets the
 * signal, until endHandle is signaled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Modest.Executables.Mime
{
    internal sealed class InvokeThread
    {
        private readonly WaitHandle endHandle;
        private readonly EventWaitHandle invokeHandle;
        private readonly Dictionary<Guid, InvokeInfo> invokers;

        public InvokeThread(WaitHandle endHandle)
        {
            if(endHandle == null) { throw new ArgumentNullException("endHandle"); }
            this.endHandle = endHandle;
            this.invokeHandle = new AutoResetEvent(false);
            this.invokers = new Dictionary<Guid, InvokeInfo>();
        }

        public void Wait()
        {
            WaitHandle[] handles = new WaitHandle[] { endHandle, invokeHandle };
            for(;;)
            {
                // WaitAny reports the lowest signaled index, so when both handles are set the end
                // handle wins and queued actions are not run.
                if(WaitHandle.WaitAny(handles) == 0) { break; }
                lock(invokers)
                {
                    foreach(InvokeInfo invoker in invokers.Values)
                    {
                        // Entries stay in the dictionary until their caller removes them after
                        // waking, so Done keeps a later wake from running an action twice.
                        if(!invoker.Done)
                        {
                            invoker.Done = true;
                            // The action runs inside the lock, so other threads calling Invoke
                            // wait at their Add until this pass finishes.
                            try { invoker.Action(); }
                            catch(Exception exception) { invoker.Exception = exception; }
                            invoker.Signal.Set();
                        }
                    }
                }
            }
        }

        public void Invoke(Action action)
        {
            Guid guid = Guid.NewGuid();
            using(ManualResetEvent signal = new ManualResetEvent(false))
            {
                InvokeInfo info = new InvokeInfo(action, signal);
                lock(this.invokers) { this.invokers.Add(guid, info); }
                this.invokeHandle.Set();
                signal.WaitOne();
                // Removal happens before the using block disposes the signal that the dictionary
                // entry still references.
                lock(this.invokers) { this.invokers.Remove(guid); }
                if(info.Exception != null) { throw new TargetInvocationException(info.Exception); }
            }
        }

        private class InvokeInfo
        {
            public readonly Action Action;
            public readonly EventWaitHandle Signal;
            public bool Done;
            public Exception Exception;

            public InvokeInfo(Action action, EventWaitHandle signal)
            {
                this.Action = action;
                this.Signal = signal;
            }
        }
    }
}

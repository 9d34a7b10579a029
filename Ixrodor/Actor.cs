/*
 * Runs a subclass's work on its own background thread and tracks its lifecycle through volatile
 * flags that other threads read. Start names the thread and launches it. Undertake then calls
 * BeginProcessing, Engage and FinishProcessing in that order, keeping the latest failure in
 * lastException. Callers use WaitForEngage to learn whether startup succeeded and WaitForExit to
 * block until the thread ends. ShutdownAsync raises the request once and hands it to the subclass,
 * whose Engage is expected to call ConfirmShutdown when it stops.
 */
using System;
using System.Threading;

namespace Ixrodor {
    public abstract class Actor {
        /// <summary>
        /// Set only after BeginProcessing succeeds, while thread_fin is set on every exit path, so
        /// a waiter always sees one of the two.
        /// </summary>
        private volatile bool thread_ack;
        private volatile bool thread_fin;
        private volatile bool shutdown_req;
        private volatile bool shutdown_ack;
        private volatile bool shutdown_fin;

        /// <summary>
        /// Holds the most recent failure from any stage, so a later stage overwrites an earlier
        /// one.
        /// </summary>
        private volatile Exception lastException;

        protected abstract void Engage();

        protected abstract void RequestShutdown();
        /// <summary>
        /// Set once in Undertake's outer finally, releasing WaitForExit callers whether the thread
        /// succeeded or failed.
        /// </summary>
        private readonly EventWaitHandle signal = Chronos.CreateManualResetEvent(false);


        protected Actor() {
            Name = "N/A";
        }

        public string Name { get; private set; }

        public bool ThreadFinished { get { return thread_fin; } }
        public bool ShutdownRequested { get { return shutdown_req; } }
        public bool ShutdownConfirmed { get { return shutdown_ack; } }

        protected virtual string GetThreadName() {
            return GetType().Name + "/" + GetHashCode();
        }

        public void Start() {
            // Name is fixed before the thread starts so Undertake can label the thread with it.
            Name = GetThreadName();
            new Thread(Undertake).Start();
        }

        /// <summary>
        /// Spins until the thread either acknowledges startup, which returns null, or finishes
        /// without acknowledging, which returns the startup error. Once thread_ack is set, later
        /// failures in Engage are not reported here.
        /// </summary>
        public Exception WaitForEngage() {
            while(!thread_ack && !thread_fin)
                Thread.Sleep(0);
            if(thread_ack)
                return null;
            return lastException;
        }

        public void ShutdownAsync() {
            // The check and the set happen under one lock, so RequestShutdown runs at most once
            // even when several threads call this at the same time; it is called outside the lock.
            lock(this) {
                if(shutdown_req)
                    return;
                shutdown_req = true;
            }
            RequestShutdown();
        }

        public bool WaitForExit(TimeSpan duration) {
            return signal.WaitOne(duration);
        }

        public void WaitForExit() {
            signal.WaitOne();
        }


        private void Undertake() {
            Thread.CurrentThread.Name = Name;
            // As a background thread, a still-running actor does not keep the process alive.
            Thread.CurrentThread.IsBackground = true;

            try {
                try {
                    // A false return skips Engage and FinishProcessing and is kept as the startup
                    // error; the outer finally still marks the thread finished and releases waiters.
                    if(!BeginProcessing()) {
                        lastException = new InvalidOperationException(Name + ".BeginProcessing returned false");
                        return;
                    }
                } catch(Exception ex) {
                    Console.WriteLine("{1}.BeginProcessing Occured An Exception: {0}", ex, Name);
                    lastException = ex;
                    return;
                }

                thread_ack = true;

                try {
                    try {
                        Engage();
                    } catch(Exception ex) {
                        try {
                            lastException = ex;
                            ProcessException(ex);
                        } catch(Exception ex2) {
                            lastException = ex2;
                            Console.WriteLine("{2}.ProcessException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, Name);
                        }
                    }
                } finally {
                    try {
                        FinishProcessing();
                    } catch(Exception ex) {
                        lastException = ex;
                        Console.WriteLine("{1}.FinishProcessing Occured An Exception: {0}", ex, Name);
                    }
                }

            } finally {
                thread_fin = true;
                signal.Set();
            }
        }

        /// <summary>
        /// Meant to be called from inside Engage when shutdown is honoured; ShutdownConfirmed
        /// becomes true even if ShutdownProcessing then throws.
        /// </summary>
        protected void ConfirmShutdown() {
            shutdown_ack = true;
            try {
                ShutdownProcessing();
                shutdown_fin = true;
            } catch(Exception ex) {
                lastException = ex;
                Console.WriteLine("{1}.ShutdownProcessing Occurs An Exception: {0}", ex, Name);
            }
        }

        protected virtual bool BeginProcessing() {
            return true;
        }

        protected virtual void FinishProcessing() {
        }

        protected virtual void ShutdownProcessing() {
        }

        protected virtual void ProcessException(Exception ex) {
            Console.WriteLine("{1}.Engage Occured An Exception: {0}", ex, Name);
        }
    }
}

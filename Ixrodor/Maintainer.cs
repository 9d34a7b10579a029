/*
 * Calls Maintain repeatedly on the actor's thread and waits between calls for an interval that
 * Maintain itself can change. RequestMaintaining and RequestShutdown set the same event to cut the
 * wait short. After every wake-up the shutdown flag is checked before any maintenance runs.
 */
using System;
using System.Threading;

namespace Ixrodor {
    public abstract class Maintainer : Actor {
        private readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);

        protected Maintainer() {
        }

        public void RequestMaintaining() {
            signal.Set();
        }

        protected abstract TimeSpan? Maintain();

        protected sealed override void Engage() {
            // Starting interval; a null from Maintain keeps the current one, so returning 5 s and
            // then null waits 5 s both times.
            var nextWait = TimeSpan.FromSeconds(1);
            while(true) {
                // The result is ignored: a timeout and an early wake-up both lead to the same
                // checks.
                signal.WaitOne(nextWait);
                if(ShutdownRequested) {
                    ConfirmShutdown();
                    return;
                }
                try {
                    var r = Maintain();
                    if(r.HasValue)
                        nextWait = r.Value;
                } catch(Exception ex) {
                    //  process exception, then go on with maintenance or stop it
                    try {
                        // A false return stops maintenance without confirming shutdown.
                        if(!ProcessMaintainerException(ex))
                            break;
                    } catch(Exception ex2) {
                        Console.WriteLine("{2}.ProcessMaintainerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, Name);
                        break;
                    }
                }
            }
        }

        protected sealed override void RequestShutdown() {
            signal.Set();
        }

        protected virtual bool ProcessMaintainerException(Exception ex) {
            Console.WriteLine("{1}.Maintain Occured An Exception: {0}", ex, Name);
            return true;
        }
    }
}

/*
 * Queues tasks from any thread and processes them one at a time on the actor's thread.
 * ProcessAsync enqueues under the queue lock and wakes Engage, which drains the queue and then
 * waits again. Shutdown enqueues a null sentinel, so tasks accepted before it are still processed
 * before shutdown is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrodor {
    public abstract class Consumer<T> : Actor where T : class {
        protected Consumer() {
        }

        private readonly Queue<T> queue = new Queue<T>();
        private readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);

        public bool ProcessAsync(T task) {
            // Null is reserved as the shutdown sentinel, so callers may not enqueue it.
            if(task == null)
                throw new ArgumentNullException("Task must be non-null object.");

            if(!FilterTask(task))
                return false;

            // ShutdownAsync sets the flag before RequestShutdown takes this lock to enqueue the
            // sentinel, so no accepted task can land behind the sentinel; a refused task goes to
            // ProcessMissedTask instead.
            lock(queue) {
                if(!ShutdownRequested) {
                    queue.Enqueue(task);
                    signal.Set();
                    return true;
                }
            }

            ProcessMissedTask(task);

            return false;
        }

        protected abstract void ProcessTask(T task);

        protected sealed override void Engage() {
            while(true) {
                signal.WaitOne();

                // Drains all queued tasks on each wake-up, since one signal may stand for several
                // enqueues.
                while(true) {
                    T task;
                    lock(queue) {
                        if(queue.Count == 0)
                            break;
                        task = queue.Dequeue();
                    }

                    // Only RequestShutdown enqueues null, so reaching it means every earlier task
                    // has been handled.
                    if(task == null) {
                        ConfirmShutdown();
                        return;
                    }

                    try {
                        ProcessTask(task);
                    } catch(Exception ex) {
                        //  process exception, then go on with the next task or stop consuming
                        try {
                            // A false return or a throwing handler ends Engage without
                            // ConfirmShutdown, and the remaining tasks stay queued.
                            if(!ProcessConsumerException(task, ex))
                                return;
                        } catch(Exception ex2) {
                            Console.WriteLine("{2}.ProcessConsumerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, Name);
                            return;
                        }
                    }
                }
            }
        }

        protected sealed override void RequestShutdown() {
            lock(queue) {
                queue.Enqueue(null);
            }
            signal.Set();
        }

        protected virtual bool FilterTask(T task) {
            return true;
        }

        protected virtual void ProcessMissedTask(T task) {
        }

        protected virtual bool ProcessConsumerException(T task, Exception ex) {
            string taskName;
            if(task == null)
                taskName = "(null)";
            else {
                try {
                    taskName = task.ToString();
                } catch {
                    taskName = "(exception)";
                }
            }
            Console.WriteLine("{2}.ProcessTask Occured An Exception:\nTask: {0}\nException: {1}", taskName, ex, Name);
            return true;
        }
    }
}

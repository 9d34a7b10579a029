/*
 * Pulls packets from RetrievePacket and passes each one to DispatchPacket in a loop on the actor's
 * thread until a null packet ends it. A failure in either step goes to the matching
 * ProcessProducerException overload. That overload's return value decides whether the loop goes
 * on, and a handler that throws stops it.
 */
using System;

namespace Ixrodor {
    public abstract class Producer<T> : Actor where T : class {
        protected Producer() {
        }

        protected abstract T RetrievePacket();

        protected sealed override void Engage() {
            while(true) {
                T task;
                try {
                    task = RetrievePacket();
                } catch(Exception ex) {
                    try {
                        // A true return skips dispatch and retries retrieval at once, so a source
                        // that keeps throwing keeps the loop cycling through this handler.
                        if(!ProcessProducerException(ex))
                            break;
                        continue;
                    } catch(Exception ex2) {
                        Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, Name);
                        break;
                    }
                }

                //  EOF
                if(task == null)
                    return;

                try {
                    DispatchPacket(task);
                } catch(Exception ex) {
                    try {
                        // A true return moves on to the next packet, and the failed packet is not
                        // retried.
                        if(!ProcessProducerException(task, ex))
                            break;
                    } catch(Exception ex2) {
                        Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, Name);
                        break;
                    }
                }
            }
        }

        protected abstract void DispatchPacket(T packet);

        protected virtual bool ProcessProducerException(Exception ex) {
            Console.WriteLine("{1}.RetrievePacket Occured An Exception: {0}", ex, Name);
            return true;
        }

        protected virtual bool ProcessProducerException(T task, Exception ex) {
            // A throwing ToString is caught, so the handler still logs and returns its result.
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
            Console.WriteLine("{2}.DispatchPacket Occured An Exception:\nTask: {0}\nException: {1}", taskName, ex, Name);
            return true;
        }
    }
}

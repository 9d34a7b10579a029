/*
 * Defines a reader that fetches an article's new comments through a callback. It adds a blocking
 * form that waits for that callback and rethrows any error the callback reports.
 */
using System;
using System.Threading;

namespace Ixrodor
{
    public abstract class ArticleReader : DisposableImpl
    {
        public abstract void Reset();
        public abstract void GetNewComments<T>(CommentArchiveHandler<T> handler, T state);

        public CommentArchive GetNewComments()
        {
            CommentArchive archive = null;
            Exception ex = null;

            using (var signal = new ManualResetEvent(false))
            {
                GetNewComments<int>((result, error, state) =>
                {
                    archive = result;
                    ex = error;
                    signal.Set();
                }, 0);

                // Blocks until the callback runs; a callback that never runs leaves this call
                // blocked forever.
                signal.WaitOne();
            }

            if (ex != null) { throw ex; }

            return archive;
        }
    }
}

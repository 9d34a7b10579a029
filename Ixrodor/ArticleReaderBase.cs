/*
 * Routes every fetch through GetNewCommentsImpl and rewrites its errors before the caller's
 * handler sees them. A web timeout becomes a TimeoutException that wraps the original. Other web
 * errors that carry an HTTP response are logged to the console and passed on unchanged.
 */
using System;
using System.Net;
using System.Threading;

namespace Ixrodor
{
    public abstract class ArticleReaderBase : ArticleReader
    {
        public abstract void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state);

        /// <summary>
        /// Sealed, so derived readers cannot bypass the error translation.
        /// </summary>
        public sealed override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state)
        {
            this.GetNewCommentsImpl<T>((result, error, _state) => 
            {
                if (error != null)
                {
                    var e = error as WebException;
                    if (e != null)
                    {
                        switch (e.Status)
                        {
                            case WebExceptionStatus.Timeout:
                                {
                                    // The timeout exception replaces the original error, and the
                                    // handler still gets whatever result was passed.
                                    handler(result, new TimeoutException("通信がタイムアウトしました", e), _state);
                                    return;
                                }
                        }

                        var resp = e.Response as HttpWebResponse;
                        if (resp != null)
                        {
                            Console.WriteLine("[HTTP] {0}: {1} {2}", e.Status, (int)resp.StatusCode, resp.StatusDescription);
                        }
                    }
                }

                handler(result, error, _state);
                return;
            }, state);
        }
    }
}

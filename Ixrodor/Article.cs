/*
 * Keeps one article's comments in number order and reports changes to them through events.
 * CreateReader wraps the service's reader so that each fetched batch first updates the
 * server-to-client clock offset, then goes through RegisterComment, and only then reaches the
 * caller's handler. RegisterComment stores unseen numbers, reports repeats that differ, and tracks
 * the highest number. An end-of-article comment marks the article overflowed, and that flag and
 * the dropped flag together make OnTerminated fire once. The comment list is guarded by its own
 * lock, while the flags and the clock offset are guarded by a lock on the article.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;


namespace Ixrodor
{
    public class Article
    {
        readonly Service service;
        readonly ArticleDesc desc;

        string title;

        public event ArticleEventHandler OnUpdatedTitle;

        public event ArticleEventHandler OnDropped;
        public event ArticleEventHandler OnOverflowed;
        public event ArticleEventHandler OnTerminated;

        public event ArticleEventHandler OnUpdatedTimeIntervalFromServerToClient;

        public event CommentHandler<Article> OnNewCommentArrived;
        public event CommentHandler<Article> OnDifferentCommentArrived;

        public event ArticleEventHandler OnUpdatedLastCommentNumber;


        /// <summary>
        /// Keyed by comment number, so GetComments returns comments in ascending number order;
        /// every access locks this list.
        /// </summary>
        readonly SortedList<int, Comment> comments = new SortedList<int, Comment>();

        public Article(Service service, ArticleDesc desc)
        {
            this.service = service;
            this.desc = desc;

        }

        public Service Service { get { return service; } }
        public ArticleDesc Desc { get { return desc; } }
        public ArticleKey Key { get { return desc.Key; } }
        public Uri WebEntityUrl { get { return desc.WebEntityUrl; } }

        #region 計算量の軽い情報
        public string Title
        {
            get { return title; }
            set {
                title = value;

                var h = OnUpdatedTitle;
                if (h != null) { h(this); }
            }
        }

        bool dropped = false;
        bool overflow = false;

        public bool IsDropped { get { return dropped; } }
        public bool IsOverflow { get { return overflow; } }
        /// <summary>
        /// True once either SetDropped or SetOverflowed has run; nothing here clears either flag.
        /// </summary>
        public bool IsTerminated { get { return dropped || overflow; } }

        /// <summary>
        /// Highest comment number stored so far; stays 0 until a comment with a larger number is
        /// registered.
        /// </summary>
        int lastCommentNum = 0;
        public int LastCommentNumber { get { return lastCommentNum; } }

        #region 文字列表現
        public override string ToString()
        {
            string s;

            try { s = Key.ToString(); }
            catch { s = Title; }

            return s;
        }
        #endregion

        internal void SetDropped()
        {
            // Both locals hold the flags as they were before this call, so an event fires only if
            // its flag was still false and repeated calls raise OnDropped once.
            bool raiseDropped, raiseOverflow;

            // ロックを外すと、SetDroppedが2重に宣言されてイベントが発火される。
            lock (this)
            {
                raiseDropped = dropped;
                raiseOverflow = overflow;
                this.dropped = true;
            }

            if (!raiseDropped)
            {
                var h = OnDropped;
                if (h != null) { h(this); }

                // Terminated is raised here only if overflow had not raised it already; after
                // SetOverflowed has fired OnTerminated, a later SetDropped fires only OnDropped.
                if (!raiseOverflow && this.IsTerminated)
                {
                    var t = OnTerminated;
                    if (t != null) { t(this); }
                }
            }
        }
        void SetOverflowed()
        {
            bool raiseDropped, raiseOverflow;

            lock (this)
            {
                raiseDropped = dropped;
                raiseOverflow = overflow;
                this.overflow = true;
            }

            if (!raiseOverflow)
            {
                var h = OnOverflowed;
                if (h != null) { h(this); }

                if (!raiseDropped && this.IsTerminated)
                {
                    var t = OnTerminated;
                    if (t != null) { t(this); }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns a new array copied under the lock, so callers can iterate it while more comments
        /// are registered.
        /// </summary>
        public Comment[] GetComments()
        {
            lock (comments)
            {
                return comments.Values.ToArray();
            }
        }
        public Comment FindComment(int number)
        {
            lock (comments)
            {
                Comment c;

                if (comments.TryGetValue(number, out c))
                {
                    return c;
                }
                else
                {
                    // An unknown number gives null rather than an exception.
                    return null;
                }
            }
        }
        #region 時間の変換
        /// <summary>
        /// Client time minus server time, or null until the first response that carries both
        /// timestamps.
        /// </summary>
        TimeSpan? dtFromServerToLocal;
        internal void SetTimeIntervalFromServerToClient(CommentArchive response)
        {
            // Both timestamps must be set, which the reader wrapper checks before calling, and
            // both must be UTC or ArgumentException is thrown.
            var serverTime = response.ServerTime.Value;
            var clientTime = response.ResponseTime.Value;

            if (serverTime.Kind != DateTimeKind.Utc) { throw new ArgumentException("server"); }
            if (clientTime.Kind != DateTimeKind.Utc) { throw new ArgumentException("client"); }

            var dt = (clientTime - serverTime);

            lock (this)
            {
                // Keeps the smaller offset, since delay in transit can only make the response time
                // later. With 3 s stored, a 5 s response is ignored and a 2 s response replaces
                // it. ServerClockChanged forces the new value in.
                if (!response.ServerClockChanged && dtFromServerToLocal != null && dt >= dtFromServerToLocal.Value)
                {
                    return;
                }

                this.dtFromServerToLocal = dt;

                // This handler runs while the article lock is held.
                var h = OnUpdatedTimeIntervalFromServerToClient;
                if (h != null) { h(this); }
            }
        }

        public DateTime ConvertTimeFromServerToClient(DateTime serverTime)
        {
            // Before any offset is known, the input is returned unchanged; with an offset of 2 s,
            // the result is 2 s later.
            return (dtFromServerToLocal == null ? serverTime : serverTime + dtFromServerToLocal.Value);
        }
        #endregion

        #region 投稿の受信と登録
        public bool RegisterComment(Comment comment)
        {
            return RegisterComment(new[] { comment });
        }
        /// <summary>
        /// Comments with new numbers are stored. Comments that differ from the stored copy are
        /// collected, and the stored copy is kept. Returns true if either list is non-empty; an
        /// empty batch returns false and raises no events.
        /// </summary>
        public bool RegisterComment(IEnumerable<Comment> archive)
        {
            var lastNumUpdated = false;
            var newComments = new List<Comment>();
            var changedComments = new List<Comment>();

            var isOverflow = false;

            lock (this.comments)
            {
                foreach (var newOne in archive)
                {
                    var num = newOne.Number;

                    Comment oldOne;

                    if (comments.TryGetValue(num, out oldOne))
                    {
                        // A repeat that differs by Comment's != operator is reported but not
                        // stored.
                        if (newOne != oldOne) { changedComments.Add(newOne); }
                    }
                    else
                    {
                        comments[num] = newOne;
                        newComments.Add(newOne);

                        // Example: with 1 to 5 stored and a batch of {3, 6}, 6 is new and
                        // LastCommentNumber becomes 6, while 3 is only compared.
                        if (num > this.lastCommentNum)
                        {
                            lastNumUpdated = true;
                            this.lastCommentNum = num;
                        }
                    }

                    // Checked for every comment in the batch, repeats included.
                    if (newOne.Type.IsEndOfArticle())
                    {
                        isOverflow = true;
                    }
                }
            }

            var newArrived = (newComments.Count > 0);
            var changeArrived = (changedComments.Count > 0);

            // Events are raised after the list lock is released, in this order: each new comment,
            // the last number, each changed comment, then overflow and termination.
            if (newArrived)
            {
                var h = OnNewCommentArrived;

                if (h != null)
                {
                    foreach (var comment in newComments)
                    {
                        h(this, comment);
                    }
                }

                if (lastNumUpdated)
                {
                    var hh = OnUpdatedLastCommentNumber;
                    if (hh != null) { hh(this); }
                }
            }
            if (changeArrived)
            {
                var h = OnDifferentCommentArrived;

                if (h != null)
                {
                    foreach (var comment in changedComments)
                    {
                        h(this, comment);
                    }
                }
            }

            if (isOverflow)
            {
                SetOverflowed();
            }

            return (newArrived || changeArrived);
        }
        #endregion

        #region 外部向けReaderとの紐付け
        public ArticleReader CreateReader(bool realtime)
        {
            var reader = service.CreateArticleReader(desc, realtime);
            // The wrapper feeds every fetched batch into this article before the caller sees it.
            return new AssociatedArticleReader(this, reader);
        }
        public ArticleReader CreateReader()
        {
            return CreateReader(true);
        }

        sealed class AssociatedArticleReader : ArticleReader
        {
            readonly Article article;
            readonly ArticleReader reader;

            public AssociatedArticleReader(Article article, ArticleReader reader)
            {
                this.article = article;
                this.reader = reader;
            }

            protected override void DisposeImpl()
            {
                reader.Dispose();
            }

            public override void Reset()
            {
                reader.Reset();
            }

            public override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state)
            {
                reader.GetNewComments<T>((comments, error, _state) => 
                {
                    // On a failed fetch the error is passed through and the article is left
                    // untouched.
                    if (comments == null)
                    {
                        handler(null, error, _state);
                        return;
                    }

                    // The offset update needs both timestamps; without them, only the comments are
                    // registered.
                    if (comments.ServerTime != null && comments.ResponseTime != null)
                    {
                        article.SetTimeIntervalFromServerToClient(comments);
                    }

                    article.RegisterComment(comments);

                    handler(comments, error, _state);
                    return;
                }, state);
            }
        }
        #endregion
    }
}

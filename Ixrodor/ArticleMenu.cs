/*
 * Holds the result of requesting an article list, with the local request and response times and,
 * when known, the server time in UTC. The two-time constructor records a request that got no list,
 * which leaves HasResponse false. The full constructor requires a non-null list and UTC local
 * times.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixrodor
{
    public class ArticleMenu : IEnumerable<ArticleInfo>
    {
        public readonly DateTime RequestLocalTime;
        public readonly DateTime RespondLocalTime;
        public readonly DateTime? RespondServerTime;
        readonly ArticleInfo[] list;

        public ArticleMenu(DateTime reqTime, DateTime resTime)
        {
            this.RequestLocalTime = reqTime;
            this.RespondLocalTime = resTime;
        }
        public ArticleMenu(DateTime reqTime, DateTime resTime, DateTime? serverTime, ArticleInfo[] list)
        {
            if (list == null) { throw new ArgumentNullException("list"); }
            if (reqTime.Kind != DateTimeKind.Utc) { throw new ArgumentException(); }
            if (resTime.Kind != DateTimeKind.Utc) { throw new ArgumentException(); }

            this.RequestLocalTime = reqTime;
            this.RespondLocalTime = resTime;
            // A server time of any kind is converted to UTC; null stays null.
            this.RespondServerTime = serverTime == null ? null : new DateTime?(serverTime.Value.ToUniversalTime());
            this.list = list;
        }

        /// <summary>
        /// Check this before indexing or enumerating, since both read the list directly.
        /// </summary>
        public bool HasResponse { get { return list != null; } }

        public ArticleInfo this[int index]
        {
            get { return list[index]; }
        }

        public IEnumerator<ArticleInfo> GetEnumerator()
        {
            return ((IEnumerable<ArticleInfo>)list).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}

/*
 * Describes one entry of an article list: the service, descriptor, title, comment count and
 * optional creation date, all fixed at construction. Two entries are equal only when both the key
 * and the comment count match. The hash uses the key alone, so equal entries hash alike.
 * GetArticle fetches the live Article from the service and copies this title onto it.
 */
using System;

namespace Ixrodor
{
    public struct ArticleInfo
    {
        public readonly Service Service;
        public readonly ArticleDesc Desc;
        readonly string title;
        readonly int commentCount;
        public readonly DateTime? CreationDate;

        public ArticleInfo(Service service, ArticleDesc desc, string title, int count, DateTime? creationDate)
        {
            this.Service = service;
            this.Desc = desc;
            this.title = title;
            this.commentCount = count;
            this.CreationDate = creationDate;
        }

        public ArticleKey Key { get { return Desc.Key; } }
        public string Title { get { return title; } }
        public int CommentCount { get { return commentCount; } }

        /// <summary>
        /// A title "Foo" with 12 comments gives "Foo (12)".
        /// </summary>
        public string TraditionalTitle { get { return title + " (" + commentCount + ")"; } }


        public static implicit operator ArticleDesc(ArticleInfo self)
        {
            return self.Desc;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ArticleInfo)) { return false; }
            var other = (ArticleInfo)obj;
            return this == other;
        }
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
        public static bool operator ==(ArticleInfo a, ArticleInfo b)
        {
            return a.Key == b.Key && a.commentCount == b.commentCount;
        }
        public static bool operator !=(ArticleInfo a, ArticleInfo b)
        {
            return !(a == b);
        }
        public override string ToString()
        {
            return string.Format("[{0}] {1} ({2})", Key, title, commentCount);
        }




        public Article GetArticle()
        {
            var article = this.Service.GetArticle(this.Desc);
            // Setting Title raises the article's OnUpdatedTitle event.
            article.Title = title;

            return article;
        }
    }
}

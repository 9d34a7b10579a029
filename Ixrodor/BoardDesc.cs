/*
 * Defines identifiers for boards and articles. BoardDesc pairs a board key with the board's web
 * URL and takes its hash from the key. ArticleKey identifies an article by a permanent URL built
 * from board and article names, and compares keys by that URL. An ArticleKey with a null URL is
 * the Invalid key.
 */
using System;
using System.IO;

namespace Ixrodor
{
    public struct BoardDesc
    {
        public readonly BoardKey Key;
        public readonly Uri WebEntityUrl;

        public static Uri ParseWebEntityUrl(string url)
        {
            if (url.EndsWith("/")) { return new Uri(url); }
            return new Uri(url + "/");
        }

        public BoardDesc Parse(BoardKey key, string value)
        {
            // The value is used as given, without the trailing-slash step of ParseWebEntityUrl.
            return new BoardDesc(key, new Uri(value));

        }

        private BoardDesc(BoardKey key, Uri webEntityUrl)
        {
            this.Key = key;
            this.WebEntityUrl = webEntityUrl;
        }
        public BoardDesc(BoardKey key, string host, string name)
        {
            this.Key = key;
            this.WebEntityUrl = new Uri(string.Format("http://{0}/{1}", host, name));
        }

        public string Name { get { return Key.Name; } }

        public static implicit operator BoardKey(BoardDesc self)
        {
            return self.Key;
        }

        public override string ToString()
        {
            return WebEntityUrl.ToString();
        }
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
    }

    public struct ArticleKey
    {
        public readonly Uri PermanentUrl;

        /// <summary>
        /// A key whose URL is null. IsInvaild reports it, ToString prints a placeholder, and its
        /// hash is 0.
        /// </summary>
        public static readonly ArticleKey Invalid = new ArticleKey(null);

        public static ArticleKey Parse(string url)
        {
            if (url == null) { throw new ArgumentNullException(); }
            return new ArticleKey(new Uri(url.TrimEnd('/')));
        }

        private ArticleKey(Uri permanentUrl)
        {
            this.PermanentUrl = permanentUrl;
        }
        public ArticleKey(BoardKey boardKey, string articleName)
        {
            this.PermanentUrl = new Uri(boardKey.PermanentUrl + "/" + articleName);
        }
        public ArticleKey(Service service, string boardName, string articleName)
        {
            if (service == null) { throw new ArgumentNullException("service"); }
            if (boardName == null) { throw new ArgumentNullException("boardName"); }
            if (articleName == null) { throw new ArgumentNullException("articleName"); }

            // Any extension is dropped from the article name, so "456.txt" becomes "456"; the
            // domain comes from the service.
            this.PermanentUrl = new Uri(string.Format("http://{0}/{1}/{2}", service.Domain, boardName, Path.GetFileNameWithoutExtension(articleName)));
        }
        [Obsolete]
        public ArticleKey(string domain, string boardName, string articleName)
        {
            if (domain == null) { throw new ArgumentNullException("domain"); }
            if (boardName == null) { throw new ArgumentNullException("boardName"); }
            if (articleName == null) { throw new ArgumentNullException("articleName"); }

            this.PermanentUrl = new Uri(string.Format("http://{0}/{1}/{2}", domain, boardName, Path.GetFileNameWithoutExtension(articleName)));
        }


        public bool IsInvaild { get { return PermanentUrl == null; } }
        public string Name
        {
            get
            {
                // Takes the last path segment, so "/b/456" yields "456"; on the Invalid key this
                // throws because the URL is null.
                var path = PermanentUrl.AbsolutePath;

                var i = path.LastIndexOf('/');
                return path.Substring(i + 1);
            }
        }

        public static bool operator ==(ArticleKey a, ArticleKey b)
        {
            // Uses Uri's equality, so two separately built keys for the same URL compare equal,
            // and two Invalid keys are equal.
            return a.PermanentUrl == b.PermanentUrl;
        }
        public static bool operator !=(ArticleKey a, ArticleKey b)
        {
            return a.PermanentUrl != b.PermanentUrl;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ArticleKey)) { return false; }

            var other = (ArticleKey)obj;

            return this.PermanentUrl == other.PermanentUrl;
        }

        public override int GetHashCode()
        {
            return (PermanentUrl == null ? 0 : PermanentUrl.GetHashCode());
        }
        public override string ToString()
        {
            return IsInvaild ? "http://invalid.example/" : PermanentUrl.ToString();
        }
    }
}

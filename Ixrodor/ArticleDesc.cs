/*
 * Pairs an ArticleKey with the article's web URL. It converts implicitly to its key, prints as the
 * URL, and hashes by the key alone.
 */
namespace Ixrodor {
	using System;

	public struct ArticleDesc {
		public readonly ArticleKey Key;
		public readonly Uri WebEntityUrl;

		public static Uri ParseWebEntityUrl (string url) {
			if (url.EndsWith ("/"))
				return new Uri (url);
			return new Uri (url + "/");
		}

		private ArticleDesc (ArticleKey key, Uri webEntityUrl) {
			Key = key;
			WebEntityUrl = webEntityUrl;
		}

		[Obsolete]
		public ArticleDesc (ArticleKey key, string host, string boardName, string articleName) {
			Key = key;
			WebEntityUrl = new Uri (string.Format ("http://{0}/{1}/{2}", host, boardName, articleName));
		}

		public static implicit operator ArticleKey (ArticleDesc self) {
			return self.Key;
		}

		public override string ToString () {
			return WebEntityUrl.ToString ();
		}

		public override int GetHashCode () {
			return Key.GetHashCode ();
		}
	}
}

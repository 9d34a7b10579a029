/*
 * Base class for plugin services that read boards and articles from a site. Static members find
 * the loaded service for a key or URL, and each instance caches one Board and one Article per key.
 * Subclasses supply protected Impl methods that do the parsing, menu fetching, reading and
 * posting. The synchronous forms wait on an event for the asynchronous callbacks and rethrow any
 * error those callbacks report.
 */
namespace Ixrodor {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.ComponentModel.Composition.Hosting;
	using System.IO;
	using System.Threading;

	public abstract class Service {
		private static readonly Factory factory = new Factory ();
		private class Factory {
			[ImportMany]
			public Service[] services;
		}

		public abstract string Domain { get; }

		/// <returns> false if the given URL is not for this service</returns>
		protected abstract bool ParseUrlImpl (Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);

		protected abstract void CreateArticleMenuImpl (BoardDesc desc, ArticleMenuHandlerRaw handler);
		protected abstract ArticleReader CreateArticleReaderImpl (ArticleDesc desc, bool realtime);
		protected abstract ArticleReader CreateArticleReaderImpl (Stream stream);
		protected abstract CommentContents ExtractCommectContentsImpl (ArticleKey articleKey, Comment comment);
		// required to build comment
		protected abstract CommentType CheckCommentTypeImpl (int number, string[] body, string[] data);
		protected abstract PostingSession CreatePostingSessionImpl (ArticleDesc desc, string author, string mailto, string[] body);

		/// <summary>
		/// Loaded once from lib*.dll files in the current directory. An unlocked check comes first
		/// and a recheck inside the lock follows, so concurrent first callers compose only once.
		/// </summary>
		public static Service[] Services {
			get {
				if (factory.services != null)
					return factory.services;
				lock (typeof (Service)) {
					if (factory.services == null) {
						var catalog = new DirectoryCatalog (".", "lib*.dll");
						var container = new CompositionContainer (catalog);
						container.ComposeParts (factory);
					}
				}
				return factory.services;
			}
		}

		/// <summary>
		/// Returns only boards already cached by some service. The first service in Services order
		/// with a match wins, and null means no service has the board.
		/// </summary>
		public static Board SearchBoard (BoardKey boardKey) {
			foreach (Service service in Services) {
				Board board = service.FindBoard (boardKey);
				if (board != null)
					return board;
			}
			return null;
		}

		/// <summary>
		/// Same search, over the services' cached articles.
		/// </summary>
		public static Article SearchArticle (ArticleKey articleKey) {
			foreach (Service service in Services) {
				Article article = service.FindArticle (articleKey);
				if (article != null)
					return article;
			}
			return null;
		}

		/// <summary>
		/// A string that is not a well-formed absolute URI skips the services entirely. Otherwise
		/// the first service that accepts the URL is returned with its descriptors, and when none
		/// accepts it both outputs are reset to null.
		/// </summary>
		public static Service ParseUrl (string location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			if (Uri.IsWellFormedUriString (location, UriKind.Absolute)) {
				var uri = new Uri (location);
				foreach (Service service in Services) {
					if (service.ParseUrl (uri, out bdesc, out adesc))
						return service;
				}
			}
			bdesc = null;
			adesc = null;
			return null;
		}

		/// <summary>
		/// One instance per key, guarded by locking the dictionary itself.
		/// </summary>
		private readonly Dictionary<ArticleKey, Article> articles = new Dictionary<ArticleKey, Article> ();
		private readonly Dictionary<BoardKey, Board> boards = new Dictionary<BoardKey, Board> ();

		public Service () {
		}

		/// <summary>
		/// Defaults apply unless a subclass overrides them: a comment count limit of int.MaxValue,
		/// two parallel reads, and read intervals between 10 and 60 seconds.
		/// </summary>
		public virtual int CommentCountLimit {
			get { return int.MaxValue; }
		}

		public virtual bool NeedScheduling {
			get { return true; }
		}

		public virtual int MaximumReadParallelism {
			get { return 2; }
		}

		public virtual TimeSpan MinimumReadInterval {
			get { return TimeSpan.FromSeconds (10); }
		}

		public virtual TimeSpan MaximumReadInterval {
			get { return TimeSpan.FromSeconds (60); }
		}

		/// <returns> false if the given URL is not for this service</returns>
		public bool ParseUrl (Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			return ParseUrlImpl (location, out bdesc, out adesc);
		}

		public Uri GetWebPageUrl (BoardDesc bdesc) {
			return GetWebPageUrlImpl (bdesc);
		}

		public Uri GetWebPageUrl (ArticleDesc adesc) {
			return GetWebPageUrlImpl (adesc);
		}

		protected virtual Uri GetWebPageUrlImpl (BoardDesc bdesc) {
			throw new NotSupportedException ();
		}

		protected virtual Uri GetWebPageUrlImpl (ArticleDesc adesc) {
			throw new NotSupportedException ();
		}

		/// <summary>
		/// t0 is taken before the request and t1 when the callback runs, so the menu records the
		/// span of the request. The result goes to the board only if that board is already cached
		/// here and the result is non-null. A null result yields an ArticleMenu that holds just the
		/// two times.
		/// </summary>
		public void CreateArticleMenu (BoardDesc desc, ArticleMenuHandler handler) {
			var t0 = Chronos.UtcNow;
			CreateArticleMenuImpl (desc, (result, srv, error) => {
				var t1 = Chronos.UtcNow;
				var board = this.FindBoard (desc.Key);
				if (board != null && result != null)
					board.ProcessMenu (result);
				handler (result == null ? new ArticleMenu (t0, t1) : new ArticleMenu (t0, t1, srv, result), error);
			});
		}

		/// <summary>
		/// Waits for the callback and rethrows its error, as the other synchronous forms do.
		/// </summary>
		public ArticleMenu CreateArticleMenu (BoardDesc desc) {
			ArticleMenu menu = null;
			Exception err = null;
			using (var signal = new ManualResetEvent (false)) {
				CreateArticleMenu (desc, (result, error) => {
					menu = result;
					err = error;
					signal.Set ();
				});
				signal.WaitOne ();
			}
			if (err != null)
				throw err;
			return menu;
		}

		/// <summary>
		/// Blocks on the raw callback and rethrows its error; otherwise it returns the list and
		/// passes the server time out through serverTime.
		/// </summary>
		protected ArticleInfo[] CreateArticleMenuImpl (BoardDesc desc, out DateTime? serverTime) {
			using (var signal = new ManualResetEvent (false)) {
				DateTime? st = null;
				ArticleInfo[] menu = null;
				Exception ex = null;
				CreateArticleMenuImpl (desc, (result, srvtime, error) => {
					menu = result;
					st = srvtime;
					ex = error;
					signal.Set ();
				});
				signal.WaitOne ();
				if (ex != null)
					throw ex;
				serverTime = st;
				return menu;
			}
		}

		public Article FindArticle (ArticleKey key) {
			lock (articles) {
				Article result;
				if (articles.TryGetValue (key, out result))
					return result;
				return null;
			}
		}

		/// <summary>
		/// Creates the article on a miss while still holding the lock, so each key gets one Article
		/// per service even under concurrent calls. An override of CreateArticleImpl therefore runs
		/// inside that lock.
		/// </summary>
		public Article GetArticle (ArticleDesc desc) {
			lock (articles) {
				Article result;
				if (articles.TryGetValue (desc.Key, out result))
					return result;
				return articles [desc.Key] = CreateArticleImpl (desc);
			}
		}

		protected virtual Article CreateArticleImpl (ArticleDesc desc) {
			return new Article (this, desc);
		}

		public Board FindBoard (BoardKey key) {
			lock (boards) {
				Board result;
				if (boards.TryGetValue (key, out result))
					return result;
				return null;
			}
		}

		/// <summary>
		/// Same get-or-create under the lock for boards, with CreateBoardImpl run inside it.
		/// </summary>
		public Board GetBoard (BoardDesc desc) {
			lock (boards) {
				Board result;
				if (boards.TryGetValue (desc.Key, out result))
					return result;
				return boards [desc.Key] = CreateBoardImpl (desc);
			}
		}

		protected virtual Board CreateBoardImpl (BoardDesc desc) {
			return new Board (this, desc);
		}

		/// <summary>
		/// Both public forms forward to the protected one, filling either the range or the count
		/// and leaving the other null. The base version returns false without calling the handler,
		/// so a service that does not override it reports false.
		/// </summary>
		public virtual bool ReadComment<T> (ArticleDesc desc, int? first, int? last, CommentArchiveHandler<T> handler, T state) {
			return ReadComment (desc, first, last, null, handler, state);
		}

		public virtual bool ReadComment<T> (ArticleDesc desc, int? count, CommentArchiveHandler<T> handler, T state) {
			return ReadComment (desc, null, null, count, handler, state);
		}

		protected virtual bool ReadComment<T> (ArticleDesc desc, int? first, int? last, int? count, CommentArchiveHandler<T> handler, T state) {
			return false;
		}

		public ArticleReader CreateArticleReader (ArticleDesc desc, bool realtime) {
			return CreateArticleReaderImpl (desc, realtime);
		}

		public ArticleReader CreateArticleReader (Stream stream) {
			return CreateArticleReaderImpl (stream);
		}

		public CommentContents ExtractCommectContents (ArticleKey articleKey, Comment comment) {
			return ExtractCommectContentsImpl (articleKey, comment);
		}

		public CommentType CheckCommentType (int number, string[] body, string[] data) {
			return CheckCommentTypeImpl (number, body, data);
		}

		public string[] BuildCommentData (int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
			return BuildCommentDataImpl (number, time, body, author, trip, mail, hash);
		}

		/// <summary>
		/// Unless overridden, this throws NotSupportedException, as the GetWebPageUrlImpl methods
		/// do.
		/// </summary>
		protected virtual string[] BuildCommentDataImpl (int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
			throw new NotSupportedException ();
		}

		public PostingSession CreatePostingSession (ArticleDesc desc, string author, string mailto, string[] body) {
			return CreatePostingSessionImpl (desc, author, mailto, body);
		}
	}
}

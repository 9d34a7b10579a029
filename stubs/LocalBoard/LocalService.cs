// Stand-in for a board plug-in and the BBS server it talks to: boards and articles are local files,
// and nothing connects anywhere. The data root is the LOCALBOARD_ROOT environment variable, else
// "boards" in the working directory.
//
// A board is a folder under the root, an article a file <name>.txt in it. The first line of an
// article is its title; every further line is one comment, numbered from 1, with tab-separated
// fields: author, mail, UTC time (ISO 8601), then one field for each body line.
namespace Ixrodor.LocalBoard {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	[Export (typeof (Service))]
	public class LocalService: Service {
		internal static readonly object FileLock = new object ();

		public override string Domain {
			get { return "localhost"; }
		}

		/// <summary>
		/// Comments are read from files, with no network lag to learn a delay from.
		/// </summary>
		public override bool NeedScheduling {
			get { return false; }
		}

		internal static string Root {
			get { return Path.GetFullPath (Environment.GetEnvironmentVariable ("LOCALBOARD_ROOT") ?? "boards"); }
		}

		internal static string ArticlePath (ArticleDesc desc) {
			var segments = desc.WebEntityUrl.AbsolutePath.Trim ('/').Split ('/');
			return Path.Combine (Root, segments [0], segments [1] + ".txt");
		}

		internal static DateTime ParseTime (string text) {
			return DateTime.Parse (text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		internal static string FormatTime (DateTime time) {
			return time.ToUniversalTime ().ToString ("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
		}

		internal BoardDesc MakeBoardDesc (string board) {
			return new BoardDesc (new BoardKey (this, board), Domain, board);
		}

		protected override bool ParseUrlImpl (Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			bdesc = null;
			adesc = null;
			var segments = location.AbsolutePath.Trim ('/').Split ('/');
			if (location.Host != Domain || segments [0].Length == 0 || segments.Length > 2)
				return false;
			bdesc = MakeBoardDesc (segments [0]);
			if (segments.Length == 2)
				adesc = MakeArticleDesc (segments [0], segments [1]);
			return true;
		}

		private ArticleDesc MakeArticleDesc (string board, string article) {
#pragma warning disable 612
			return new ArticleDesc (new ArticleKey (this, board, article), Domain, board, article);
#pragma warning restore 612
		}

		protected override void CreateArticleMenuImpl (BoardDesc desc, ArticleMenuHandlerRaw handler) {
			ArticleInfo[] menu;
			try {
				menu = Directory.GetFiles (Path.Combine (Root, desc.Name), "*.txt").OrderBy (path => path).Select (path => {
					var lines = ReadLines (path);
					var name = Path.GetFileNameWithoutExtension (path);
					DateTime? created = lines.Length > 1 ? ParseTime (lines [1].Split ('\t') [2]) : (DateTime?) null;
					return new ArticleInfo (this, MakeArticleDesc (desc.Name, name), lines [0], lines.Length - 1, created);
				}).ToArray ();
			} catch (Exception ex) {
				handler (null, null, ex);
				return;
			}
			handler (menu, DateTime.UtcNow, null);
		}

		internal static string[] ReadLines (string path) {
			lock (FileLock)
				return File.ReadAllLines (path);
		}

		protected override ArticleReader CreateArticleReaderImpl (ArticleDesc desc, bool realtime) {
			var path = ArticlePath (desc);
			return new LocalArticleReader (this, () => ReadLines (path), CommentType.WebServer, true);
		}

		protected override ArticleReader CreateArticleReaderImpl (Stream stream) {
			var lines = new List<string> ();
			using (var reader = new StreamReader (stream)) {
				for (var line = reader.ReadLine (); line != null; line = reader.ReadLine ())
					lines.Add (line);
			}
			return new LocalArticleReader (this, () => lines.ToArray (), CommentType.LocalStream, false);
		}

		protected override CommentContents ExtractCommectContentsImpl (ArticleKey articleKey, Comment comment) {
			var data = comment.Data;
			if (data == null || data.Length < 3)
				return new CommentContents (comment, null, null, null, null);
			return new CommentContents (comment, data [0], null, null, data [1], null, null,
				ParseTime (data [2]), data.Length > 3 ? data [3] : null);
		}

		/// <summary>
		/// Invalid without author, mail and time; Deleted with no body; else Written.
		/// </summary>
		protected override CommentType CheckCommentTypeImpl (int number, string[] body, string[] data) {
			if (number < 1 || data == null || data.Length < 3)
				return CommentType.Invalid;
			if (body.Length == 0)
				return CommentType.Deleted;
			return CommentType.Written;
		}

		protected override PostingSession CreatePostingSessionImpl (ArticleDesc desc, string author, string mailto, string[] body) {
			return new LocalPostingSession (desc, author, mailto, body);
		}
	}
}

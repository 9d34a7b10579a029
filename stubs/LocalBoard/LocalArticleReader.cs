// Stand-in for a board plug-in's article reader: reads the comment lines of an article file, or of
// a stream in the same format (see LocalService.cs).
namespace Ixrodor.LocalBoard {
	using System;
	using System.Linq;

	public class LocalArticleReader: ArticleReaderBase {
		private readonly Service service;
		private readonly Func<string[]> read;
		private readonly CommentType source;
		private readonly bool serverTime;
		private int returned = 0;

		public LocalArticleReader (Service service, Func<string[]> read, CommentType source, bool serverTime) {
			this.service = service;
			this.read = read;
			this.source = source;
			this.serverTime = serverTime;
		}

		public override void Reset () {
			returned = 0;
		}

		/// <summary>
		/// Each call returns the comments after those returned before; the first batch is flagged
		/// FirstRetrieve, and comment 1 carries the article title as its fourth data field.
		/// </summary>
		public override void GetNewCommentsImpl<T> (CommentArchiveHandler<T> handler, T state) {
			var archive = new CommentArchive ();
			try {
				// Whole seconds, as a server's Date header gives it.
				if (serverTime)
					archive.ServerTime = new DateTime (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
				var lines = read ();
				var first = returned == 0 ? CommentType.FirstRetrieve : 0;
				for (var number = returned + 1; number < lines.Length; number++) {
					var fields = lines [number].Split ('\t');
					var data = fields.Take (3).Concat (number == 1 ? new[] { lines [0] } : new string[0]).ToArray ();
					var body = fields.Skip (3).ToArray ();
					var type = service.CheckCommentType (number, body, data) | source | first;
					archive.Add (new Comment (number, LocalService.ParseTime (fields [2]), body, data, type));
				}
				returned = Math.Max (returned, lines.Length - 1);
			} catch (Exception ex) {
				handler (null, ex, state);
				return;
			}
			archive.ResponseTime = Chronos.UtcNow;
			handler (archive, null, state);
		}

		protected override void DisposeImpl () {
		}
	}
}

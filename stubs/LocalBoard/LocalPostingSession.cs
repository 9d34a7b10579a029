// Stand-in for a board plug-in's posting session: appends the comment to the article file (see
// LocalService.cs) instead of sending it to a server.
namespace Ixrodor.LocalBoard {
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;

	public class LocalPostingSession: PostingSession {
		private readonly ArticleDesc desc;
		private readonly string author;
		private readonly string mail;
		private readonly string[] body;

		public LocalPostingSession (ArticleDesc desc, string author, string mail, string[] body) {
			this.desc = desc;
			this.author = author;
			this.mail = mail;
			this.body = body;
		}

		public override ArticleDesc ArticleDesc { get { return desc; } }
		public override string Author { get { return author; } }
		public override string Trip { get { return null; } }
		public override string Mail { get { return mail; } }
		public override string[] Body { get { return body; } }

		/// <summary>
		/// Returns the number of the new comment as text.
		/// </summary>
		protected override string PostMessageImpl (PostingContext context, TimeSpan timeout, IWebProxy proxy) {
			var path = LocalService.ArticlePath (desc);
			var fields = new[] { author, mail, LocalService.FormatTime (DateTime.UtcNow) }.Concat (body);
			lock (LocalService.FileLock) {
				var number = LocalService.ReadLines (path).Length;
				File.AppendAllLines (path, new[] { string.Join ("\t", fields) });
				return number.ToString ();
			}
		}
	}
}

/*
 * Pairs a Comment with fields taken from it, such as author, trip, mail, hash and posting time.
 * Number, Body and Type read straight through to the source comment.
 */
namespace Ixrodor {
	using System;

	public sealed class CommentContents {
		public readonly Comment Source;
		private readonly string author;
		private readonly string repl;
		private readonly string trip;
		private readonly string mail;
		private readonly string hash;
		private readonly string beId;
		public readonly DateTime? Time;
		public readonly string ArticleTitle;

		/// <summary>
		/// Only source must be non-null; every other field may be null.
		/// </summary>
		public CommentContents (Comment source, string author, string repl, string trip, string mail,
			string hash, string beid, DateTime? time, string articleTitle) {
			if (source == null)
				throw new ArgumentNullException ("source");
			Source = source;
			this.author = author;
			this.repl = repl;
			this.trip = trip;
			this.mail = mail;
			this.hash = hash;
			beId = beid;
			Time = time;
			ArticleTitle = articleTitle;
		}

		/// <summary>
		/// Short form that leaves repl, trip, beid and articleTitle null.
		/// </summary>
		public CommentContents (Comment source, string author,
			string mail, string hash, DateTime? time)
			: this (source, author, null, null, mail, hash, null, time, null) {
		}

		public int Number { get { return Source.Number; } }
		public string[] Body { get { return Source.Body; } }
		public CommentType Type { get { return Source.Type; } }
		public string Author { get { return author; } }
		public string Repl { get { return repl; } }
		public string Trip { get { return trip; } }
		public string Mail { get { return mail; } }
		public string Hash { get { return hash; } }
		public string BeId { get { return beId; } }

		/// <summary>
		/// The same Source instance counts as equal with no further checks. Otherwise the comments
		/// must match by Comment's == and author, mail, trip, hash, BeId and time must match too;
		/// Repl and ArticleTitle are ignored.
		/// </summary>
		public override bool Equals(object obj) {
			var obj2 = (CommentContents)obj;
			if (obj2 == null)
				return false;
			if (object.ReferenceEquals (this.Source, obj2.Source))
				return true;
			return
				this.Source == obj2.Source &&
				string.Equals (Author, obj2.Author) &&
				string.Equals (Mail, obj2.Mail) &&
				string.Equals (Trip, obj2.Trip) &&
				string.Equals (Hash, obj2.Hash) &&
				string.Equals (BeId, obj2.BeId) &&
				Time == obj2.Time;
		}

		/// <summary>
		/// Hashes by the source comment's number, so equal contents share a hash.
		/// </summary>
		public override int GetHashCode() {
			return Source.GetHashCode ();
		}
	}
}

/*
 * Identifies a board by its permanent URL. Equality, hashing and the text form all come from that
 * Uri, and Name is read back from the URL path.
 */
namespace Ixrodor {
	using System;

	public struct BoardKey {
		public readonly Uri PermanentUrl;

		public static BoardKey Parse (string url) {
			return new BoardKey (new Uri (url.TrimEnd ('/')));
		}

		private BoardKey (Uri permanentUrl) {
			PermanentUrl = permanentUrl;
		}

		[Obsolete]
		public BoardKey (string domain, string name) {
			PermanentUrl = new Uri (string.Format ("http://{0}/{1}", domain, name));
		}

		/// <summary>
		/// Builds an http URL from the service's Domain followed by the name as the path.
		/// </summary>
		public BoardKey (Service service, string name) {
			PermanentUrl = new Uri (string.Format ("http://{0}/{1}", service.Domain, name));
		}

		public string Name {
			get { return PermanentUrl.AbsolutePath.Trim ('/'); }
		}

		public static bool operator ==(BoardKey a, BoardKey b) {
			return a.PermanentUrl == b.PermanentUrl;
		}

		public static bool operator !=(BoardKey a, BoardKey b) {
			return a.PermanentUrl != b.PermanentUrl;
		}

		public override bool Equals(object obj) {
			if (!(obj is BoardKey))
				return false;
			var other = (BoardKey)obj;
			return PermanentUrl == other.PermanentUrl;
		}

		public override int GetHashCode() {
			return PermanentUrl.GetHashCode ();
		}

		public override string ToString() {
			return PermanentUrl.ToString ();
		}
	}
}

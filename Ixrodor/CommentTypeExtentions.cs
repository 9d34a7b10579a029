/*
 * Flag tests on CommentType. IsInvalid needs the value to equal Invalid exactly, while each other
 * method reports whether its single flag is set. Several can therefore be true at once, for
 * example for a comment that is both deleted and from the web server.
 */
namespace Ixrodor {
	public static class CommentTypeExtentions {
		public static bool IsInvalid(this CommentType self) {
			return self == CommentType.Invalid;
		}

		public static bool IsWritten(this CommentType self) {
			return (self & CommentType.Written) != 0;
		}

		public static bool IsDeleted(this CommentType self) {
			return (self & CommentType.Deleted) != 0;
		}

		public static bool IsGenerated(this CommentType self) {
			return (self & CommentType.Generated) != 0;
		}

		public static bool IsEndOfArticle(this CommentType self) {
			return (self & CommentType.EndOfArticle) != 0;
		}

		public static bool FromWebServer(this CommentType self) {
			return (self & CommentType.WebServer) != 0;
		}

		public static bool FromPeerNetwork(this CommentType self) {
			return (self & CommentType.PeerNetwork) != 0;
		}

		public static bool FromLocalStream(this CommentType self) {
			return (self & CommentType.LocalStream) != 0;
		}

		public static bool IsFirstRetrieve(this CommentType self) {
			return (self & CommentType.FirstRetrieve) != 0;
		}
	}
}

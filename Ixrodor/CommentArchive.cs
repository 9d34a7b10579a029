/*
 * List of comments carrying the request time, stamped at creation, plus optional server timing
 * fields.
 */
namespace Ixrodor {
	using System;
	using System.Collections.Generic;

	public class CommentArchive: List<Comment> {
		public DateTime RequestTime = Chronos.UtcNow;
		public DateTime? ResponseTime;
		public DateTime? ServerTime;
		public bool ServerClockChanged;
	}
}

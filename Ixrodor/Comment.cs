/*
 * Immutable numbered comment with a UTC time, body lines, raw data lines and a type. The
 * constructor rejects a negative number, a null body and a time whose Kind is not UTC, and
 * comments are compared through == rather than Equals.
 */
namespace Ixrodor {
	using System;

	public sealed class Comment {
		public readonly int Number;
		public readonly DateTime Time;
		public readonly string[] Body;
		public readonly string[] Data;
		public readonly CommentType Type;

		public Comment (int number,
						DateTime time,
						string[] body,
						string[] data,
						CommentType type) {
			if (number < 0)
				throw new ArgumentOutOfRangeException ("number");
			if (body == null)
				throw new ArgumentNullException ("body");
			if (time.Kind != DateTimeKind.Utc)
				throw new ArgumentException ("Kind of time is not UTC", "time");
			Number = number;
			Time = time;
			Body = body;
			Data = data;
			Type = type;
		}

		/// <summary>
		/// Every call throws NotSupportedException, so any code that calls Equals, including
		/// lookups in hash-based collections, gets an exception; compare comments with == instead.
		/// </summary>
		public override bool Equals(object obj) {
			throw new NotSupportedException ("Comment.Equals");
		}

		public override int GetHashCode() {
			return Number;
		}

		/// <summary>
		/// Two nulls are equal and a single null is unequal; otherwise number, type, body and data
		/// must all match.
		/// </summary>
		public static bool operator ==(Comment obj1, Comment obj2) {
			if ((object)obj1 == null && (object)obj2 == null)
				return true;
			if ((object)obj1 == null || (object)obj2 == null)
				return false;
			// Only the ESSENTIAL_MASK bits of Type are compared, so flags above them do not affect
			// equality.
			return
				obj1.Number == obj2.Number &&
				(obj1.Type & CommentType.ESSENTIAL_MASK) == (obj2.Type & CommentType.ESSENTIAL_MASK) &&
				Utility.AreEqual (obj1.Body, obj2.Body) &&
				Utility.AreEqual (obj1.Data, obj2.Data);
		}

		public static bool operator !=(Comment obj1, Comment obj2) {
			return !(obj1 == obj2);
		}
	}
}

namespace Ixrodor {
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	public static class Utility {
		/// <summary>
		/// Creates the list on the first add.
		/// </summary>
		public static void Add<T> (ref List<T> list, T item) {
			if (list == null)
				list = new List<T> ();
			list.Add (item);
		}

		/// <summary>
		/// Copies the collection under its own lock, the one its writers take.
		/// </summary>
		public static T[] ToArrayLocked<T> (IEnumerable<T> collection) {
			lock (collection) {
				return collection.ToArray ();
			}
		}

		/// <summary>
		/// Element by element; two nulls are equal.
		/// </summary>
		public static bool AreEqual (string[] a, string[] b) {
			if (a == null || b == null)
				return a == b;
			return a.SequenceEqual (b);
		}

		/// <summary>
		/// Empties the queue under its lock and wakes the thread so it sees its owner disposed,
		/// then joins it if it was ever started.
		/// </summary>
		public static void JoinSafely<T> (Thread thread, EventWaitHandle signal, ICollection<T> queue) {
			lock (queue) {
				queue.Clear ();
			}
			signal.Set ();
			if ((thread.ThreadState & ThreadState.Unstarted) == 0)
				thread.Join ();
		}
	}
}

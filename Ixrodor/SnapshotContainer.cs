/*
 * SnapshotCollection keeps recent snapshots newest first and raises an update event for each new
 * one. SnapshotContainer builds snapshots through its subclass's Impl methods, stores the
 * successful ones and exposes the history.
 */
namespace Ixrodor {
	using System;
	using System.Collections.Generic;

	public class SnapshotCollection<T> where T: Snapshot {
		private readonly SnapshotContainer<T> container;

		public event SnapshotEventHandler<T> OnUpdatedLatestSnapshot;
		private readonly LinkedList<T> list = new LinkedList<T> ();
		private T latest = null;

		public SnapshotCollection (SnapshotContainer<T> container) {
			this.container = container;
		}

		public bool HasSnapshot {
			get { return latest != null; }
		}

		public int Count {
			get { return list.Count; }
		}

		public T Latest {
			get { return latest; }
		}

		/// <summary>
		/// Index 0 is the latest snapshot; the walk follows Next links while holding the list lock.
		/// </summary>
		public T this [int index] {
			get {
				if (index < 0)
					throw new ArgumentOutOfRangeException ();
				lock (list) {
					LinkedListNode<T> node = list.First;
					while (index-- > 0)
						node = node.Next;
					return node.Value;
				}
			}
		}

		public T[] GetSnapshots () {
			return Utility.ToArrayLocked (list);
		}

		/// <summary>
		/// The list keeps at most ten entries, so the eleventh add drops the oldest. Latest is set
		/// and the event raised outside the lock, with the owning container as the sender.
		/// </summary>
		public void AddSnapshot (T snapshot) {
			lock (list) {
				list.AddFirst (snapshot);
				if (list.Count > 10)
					list.RemoveLast ();
			}
			latest = snapshot;
			if (OnUpdatedLatestSnapshot != null)
				OnUpdatedLatestSnapshot (container, snapshot);
		}
	}

	public abstract class SnapshotContainer<T> where T: Snapshot {
		protected readonly SnapshotCollection<T> snapshots;

		protected abstract void CreateSnapshotImpl (SnapshotHandler<T> handler);
		protected abstract T CreateSnapshotImpl ();

		public SnapshotContainer () {
			snapshots = new SnapshotCollection<T> (this);
		}

		public bool HasSnapshot {
			get { return snapshots.HasSnapshot; }
		}

		public int SnapshotCount {
			get { return snapshots.Count; }
		}

		public T LatestSnapshot {
			get { return snapshots.Latest; }
		}

		public T[] GetSnapshots () {
			return snapshots.GetSnapshots ();
		}

		public T GetSnapshot (int index) {
			return snapshots [index];
		}

		public event SnapshotEventHandler<T> OnUpdated {
			add { snapshots.OnUpdatedLatestSnapshot += value; }
			remove { snapshots.OnUpdatedLatestSnapshot -= value; }
		}

		public void CreateSnapshot (SnapshotHandler<T> handler) {
			// A result that came with an error is not stored, and the error is forwarded.
			CreateSnapshotImpl ((result, ex) => {
				if (ex == null)
					snapshots.AddSnapshot (result);
				handler (result, ex);
			});
		}

		/// <summary>
		/// Reuses the latest snapshot without refreshing it and builds a new one only when none
		/// exists.
		/// </summary>
		public void QueryLatestSnapshot (SnapshotHandler<T> handler) {
			if (snapshots.HasSnapshot)
				handler (snapshots.Latest, null);
			else
				CreateSnapshot (handler);
		}

		/// <summary>
		/// The synchronous Impl result is stored before it is returned; an exception from it skips
		/// the store and propagates.
		/// </summary>
		public T CreateSnapshot () {
			var ss = CreateSnapshotImpl ();
			snapshots.AddSnapshot (ss);
			return ss;
		}

		/// <summary>
		/// Unlike the callback form, a failure while building is swallowed and default(T) is
		/// returned, which is null because T is a Snapshot class.
		/// </summary>
		public T QueryLatestSnapshot () {
			if (snapshots.HasSnapshot)
				return snapshots.Latest;
			try {
				return CreateSnapshot ();
			} catch {
				return default(T);
			}
		}
	}
}

namespace Ixrodor {
	using System;

	/// <summary>
	/// Dispose marks the object disposed first, then runs DisposeImpl once, so DisposeImpl already
	/// sees Disposed as true.
	/// </summary>
	public abstract class DisposableImpl: IDisposable {
		private volatile bool disposed = false;

		protected bool Disposed {
			get { return disposed; }
		}

		protected abstract void DisposeImpl ();

		public void Dispose () {
			lock (this) {
				if (disposed)
					return;
				disposed = true;
			}
			DisposeImpl ();
		}
	}
}

/*
 * Board-list source loaded as a plugin. Each provider builds its board menu asynchronously, and
 * the snapshot hooks wrap that menu in ProviderSnapshot objects kept by the base container.
 */
namespace Ixrodor {
	using System;
	using System.Threading;
	using System.ComponentModel.Composition;
	using System.ComponentModel.Composition.Hosting;

	public abstract class Provider: SnapshotContainer<ProviderSnapshot> {
		private static readonly Factory factory = new Factory ();
		private class Factory {
			[ImportMany]
			public Provider[] providers;
		}

		public abstract string Title { get; }
		protected abstract void CreateBoardMenuImpl (BoardMenuHandler handler);

		/// <summary>
		/// Plugins are loaded once from lib*.dll files in the current directory. The unlocked check
		/// skips the lock after the first load, and the recheck inside the lock keeps concurrent
		/// first callers from composing twice.
		/// </summary>
		public static Provider[] Providers {
			get {
				if (factory.providers != null)
					return factory.providers;
				lock (typeof (Provider)) {
					if (factory.providers == null) {
						var catalog = new DirectoryCatalog (".", "lib*.dll");
						var container = new CompositionContainer (catalog);
						container.ComposeParts (factory);
					}
				}
				return factory.providers;
			}
		}

		public void CreateBoardMenu (BoardMenuHandler handler) {
			CreateBoardMenuImpl (handler);
		}

		/// <summary>
		/// Blocks the calling thread until the handler runs, then rethrows its error or returns the
		/// boards.
		/// </summary>
		public BoardInfo[] CreateBoardMenu () {
			BoardInfo[] result = null;
			Exception ex = null;
			using (ManualResetEvent signal = new ManualResetEvent (false)) {
				CreateBoardMenu ((r, e) => {
					result = r;
					ex = e;
					signal.Set ();
				});
				signal.WaitOne ();
			}
			if (ex != null)
				throw ex;
			return result;
		}

		protected sealed override void CreateSnapshotImpl (SnapshotHandler<ProviderSnapshot> handler) {
			CreateBoardMenuImpl ((result, error) => {
				handler (new ProviderSnapshot (result), error);
			});
		}

		protected override ProviderSnapshot CreateSnapshotImpl () {
			return new ProviderSnapshot (CreateBoardMenu ());
		}
	}
}

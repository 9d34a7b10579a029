/*
 * Snapshot stamps its creation time from Chronos.UtcNow. ProviderSnapshot holds a board list and
 * replaces null with an empty array.
 */
namespace Ixrodor {
	using System;

	public abstract class Snapshot {
		public readonly DateTime Timestamp = Chronos.UtcNow;
	}

	public class ProviderSnapshot: Snapshot {
		private readonly BoardInfo[] boards;

		public ProviderSnapshot (BoardInfo[] boards) {
			this.boards = boards ?? new BoardInfo[] { };
		}

		public BoardInfo[] BoardCollection {
			get { return boards; }
		}
	}
}

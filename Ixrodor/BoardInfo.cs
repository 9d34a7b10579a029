/*
 * Board listing entry that wraps a BoardDesc with a title and a group. Equality and hashing use
 * only the board key, so two entries that differ only in title or group compare equal.
 */
namespace Ixrodor {
	public struct BoardInfo {
		public readonly Service Serive;
		public readonly BoardDesc Desc;
		public readonly string Title;
		public readonly string Group;

		public BoardInfo(Service service, BoardDesc desc, string title, string group) {
			Serive = service;
			Desc = desc;
			Title = title;
			Group = group;
		}

		public BoardKey Key {
			get { return Desc.Key; }
		}

		public string Name {
			get { return Desc.Name; }
		}

		public static implicit operator BoardDesc (BoardInfo self) {
			return self.Desc;
		}

		public static bool operator ==(BoardInfo a, BoardInfo b) {
			return a.Key == b.Key;
		}

		public static bool operator !=(BoardInfo a, BoardInfo b) {
			return a.Key != b.Key;
		}

		public override bool Equals(object obj) {
			if (!(obj is BoardInfo))
				return false;
			return Key == ((BoardInfo)obj).Key;
		}

		public override int GetHashCode() {
			return Key.GetHashCode();
		}

		public override string ToString() {
			return string.Format("[{0}] {1}", Name, Title);
		}

		/// <summary>
		/// Gets the service's cached Board for Desc and overwrites its Title with this entry's
		/// title on every call.
		/// </summary>
		public Board GetBoard() {
			Board board = Serive.GetBoard(Desc);
			board.Title = Title;
			return board;
		}
	}
}

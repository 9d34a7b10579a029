// Stand-in for a board plug-in's provider: lists the board folders under the data root (see
// LocalService.cs).
namespace Ixrodor.LocalBoard {
	using System;
	using System.ComponentModel.Composition;
	using System.IO;
	using System.Linq;

	[Export (typeof (Provider))]
	public class LocalProvider: Provider {
		public override string Title {
			get { return "Local boards"; }
		}

		protected override void CreateBoardMenuImpl (BoardMenuHandler handler) {
			BoardInfo[] menu;
			try {
				// The boards belong to the service instance that Service.Services holds.
				var service = Service.Services.OfType<LocalService> ().First ();
				menu = Directory.GetDirectories (LocalService.Root).OrderBy (path => path).Select (path => {
					var name = Path.GetFileName (path);
					return new BoardInfo (service, service.MakeBoardDesc (name), name, null);
				}).ToArray ();
			} catch (Exception ex) {
				handler (null, ex);
				return;
			}
			handler (menu, null);
		}
	}
}

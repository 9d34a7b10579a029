namespace Ixrodor {
	using System.Collections.Generic;
	using System.Linq;

	public class ArticleRanking {
		private readonly List<ArticleInfo> ranking = new List<ArticleInfo> ();

		private readonly List<ArticleInfo> stable = new List<ArticleInfo> ();
		private readonly List<ArticleInfo> rise = new List<ArticleInfo> ();
		private readonly List<ArticleInfo> descent = new List<ArticleInfo> ();
		private readonly List<ArticleInfo> coming = new List<ArticleInfo> ();
		private readonly List<ArticleInfo> drop = new List<ArticleInfo> ();

		public ArticleRanking () {
		}

		/// <summary>
		/// Gets the current snapshot of articles ranking.
		/// This collection is already sorted.
		/// </summary>
		public ArticleInfo this[int rank] {
			get { return ranking [rank]; }
		}

		public ArticleInfo[] StableArticles {
			get { return stable.ToArray (); }
		}

		public ArticleInfo[] RisingArticles {
			get { return rise.ToArray (); }
		}

		/// <summary>
		/// Gets the collection of articles that gone down in the ranking from previous snapshot.
		/// </summary>
		public ArticleInfo[] DescentArticles {
			get { return descent.ToArray (); }
		}

		/// <summary>
		/// Gets the collection of articles that have come up in ranking.
		/// </summary>
		public ArticleInfo[] ComingArticles {
			get { return coming.ToArray (); }
		}

		/// <summary>
		/// Gets the collection of articles that have been dropped from the ranking.
		/// </summary>
		public ArticleInfo[] DroppedArticles {
			get { return drop.ToArray (); }
		}

		/// <summary>
		/// Returns how many articles dropped, rose, fell or newly entered. Example: old [A,B], new
		/// [B,C] gives A dropped, B risen and C new, so 3.
		/// </summary>
		public int Update (ArticleInfo[] list) {
			var sum = 0;
			var used = new bool[list.Length];
			stable.Clear ();
			rise.Clear ();
			descent.Clear ();
			coming.Clear ();
			drop.Clear ();
			for (var i = 0; i < ranking.Count; i++) {
				var item = ranking [i];
				var j = list.Length - 1;
				// The search runs from the end, so with duplicate keys the last occurrence is the
				// one matched and marked used.
				for (; j >= 0; j--) {
					if (list [j].Key == item.Key) {
						used [j] = true;
						break;
					}
				}
				if (j < 0) {
					drop.Add (item);
					sum++;
					continue;
				} else if (j < i) {
					rise.Add (item);
					sum++;
					continue;
				} else if (j > i) {
					descent.Add (item);
					sum++;
					continue;
				} else {
					stable.Add (item);
					continue;
				}
			}
			for (var i = 0; i < list.Length; i++) {
				if (!used [i]) {
					coming.Add (list [i]);
					sum++;
				}
			}
			// The new list becomes the baseline for the next call; the first call has an empty
			// baseline so every item counts as new.
			ranking.Clear ();
			ranking.AddRange (list);
			return sum;
		}
	}
}

/*
 * Tracks one board's article listing and builds its snapshots from the service's article menu,
 * either through a callback or synchronously. GetCpmForEachArticles estimates a
 * comments-per-minute rate for each article in the first stored snapshot from comment counts
 * across snapshots, with an age-based fallback. ProcessMenu compares each incoming menu with the
 * live set under a lock, then raises the events and marks vanished articles as dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
	public delegate void ArticleInfoEventHandler(ArticleInfo[] ainfoList);

	public class Board : SnapshotContainer<BoardSnapshot>
	{
		//
		// OnArticlesDisappeared is notified after links to articles is expired. In other words, we obseved these articles
		// disappeared from a board, but we don't know that these articles is actually expired and unavailable. Because we
		// conventionally use those links after we notified this, so in this case expiration of links of those articles is
		// not implied.
		//
		readonly Service service;
		readonly BoardDesc desc;
		/// <summary>
		/// Articles seen in the latest processed menu, keyed by article key; accessed only under
		/// its own lock.
		/// </summary>
		readonly Dictionary<ArticleKey, ArticleInfo> livelist = new Dictionary<ArticleKey, ArticleInfo>();

		string title;

		public Board(Service service, BoardDesc desc)
		{
			this.service = service;
			this.desc = desc;
		}

		public Service Service { get { return service; } }
		public BoardKey Key { get { return desc.Key; } }
		public BoardDesc Desc { get { return desc; } }
		public string Name { get { return desc.Name; } }
		public Uri WebEntityUrl { get { return desc.WebEntityUrl; } }
		public string Title { get { return title; } set { title = string.Intern(value); } }

		public int CommentCountLimit { get { return service.CommentCountLimit; } }

		public event ArticleInfoEventHandler OnNewArticlesAppeared;		// notified after new links are available
		public event ArticleInfoEventHandler OnArticlesDisappeared;		// notified just after links to 'disappeared' articles expire

		protected override void CreateSnapshotImpl(SnapshotHandler<BoardSnapshot> handler)
		{
			// A null result is passed on as a null snapshot together with the error.
			service.CreateArticleMenu(desc, (result, error) =>
				{
					if (result == null)
						handler(null, error);
					else
						handler(new BoardSnapshot(result), error);
				});
		}

		protected override BoardSnapshot CreateSnapshotImpl()
		{
			return new BoardSnapshot(service.CreateArticleMenu(desc));
		}

		public Dictionary<ArticleInfo, double?> GetCpmForEachArticles()
		{
			// Returns null when no snapshot exists, and an empty dictionary when no article can be
			// rated.
			if (!this.HasSnapshot)
				return null;

			var ret = new Dictionary<ArticleInfo, double?>();
			var ss = snapshots.GetSnapshots();
			foreach (ArticleInfo ainfo in ss[0].ArticleCollection)
			{
				if (ainfo.CommentCount <= CommentCountLimit)
				{
					// Maps each snapshot to its list of article keys so IndexOf can find this
					// article's position in each one.
					var lists =
						ss.ToDictionary(ss1 => ss1, ss1 => ss1.ArticleCollection.Select(a => a.Key).ToList());
					var pointlist =
						ss
						.Select(ss1 => new { snapshot = ss1, index = lists[ss1].IndexOf(ainfo.Key) })
						.Where(item => item.index >= 0)
						.Select(item => new { snapshot = item.snapshot, info = item.snapshot.ArticleCollection[item.index] })
						.Select(item => new { time = item.snapshot.Timestamp, count = item.info.CommentCount })
						.GroupBy(item => item.count)
						.Select(grp => grp.OrderBy(item => item.time).First())
						.Take(2).ToArray();

					// Fewer than two distinct counts give no change to measure, so the article
					// gets no entry.
					if (pointlist.Length <= 1)
						continue;

					TimeSpan totalSpan = pointlist[0].time - pointlist[pointlist.Length - 1].time;
					int totalDiff = pointlist.Length - 1;
					double cpm = 0;
					for (int i = 0; i < pointlist.Length - 1; i++)
					{
						var p1 = pointlist[i];
						var p2 = pointlist[i + 1];
						TimeSpan span = p1.time - p2.time;
						int diff = p1.count - p2.count;
						cpm += diff * span.TotalSeconds / totalSpan.TotalSeconds * (totalDiff - i);
					}

					// With two points, totalDiff is 1, so the weighted sum reduces to the count
					// difference divided by the elapsed minutes.
					ret[ainfo] = ((cpm / (totalDiff * (totalDiff + 1) / 2)) / totalSpan.TotalMinutes);
				}
			}

			// Fallback: comments divided by the article's age at the snapshot time, using at least
			// one minute. Articles without a creation date are skipped.
			if (ret.Count == 0)
			{
				foreach (ArticleInfo ainfo in ss[0].ArticleCollection)
				{
					if (ainfo.CommentCount <= CommentCountLimit)
					{
						if (ainfo.CreationDate != null)
						{
							var diff = ss[0].Timestamp - ainfo.CreationDate.Value;
							ret[ainfo] = ((ainfo.CommentCount / Math.Max(1, diff.TotalMinutes)));
						}
					}
				}
			}
			return ret;
		}

		internal void ProcessMenu(ArticleInfo[] menu)
		{
			// Skipping a null or empty menu stops every live article from being reported as
			// dropped.
			if (menu == null)
				return;
			if (menu.Length == 0)
				return;

			// ToDictionary throws if the menu contains the same key twice.
			var newlist = menu.ToDictionary(value => value.Key);
			List<ArticleInfo> dropList = null;	// may be notified to OnArticlesDisappeared
			List<ArticleInfo> appearList = null;	// may be notified to OnNewArticlesAppeared
			lock (livelist)
			{
				// Iterates over a copy because entries are removed during the loop.
				foreach (var livelink in livelist.ToArray())
				{
					if (!newlist.ContainsKey(livelink.Key))
					{
						Utility.Add(ref dropList, livelink.Value);
						livelist.Remove(livelink.Key);
					}
				}

				for (int i = 0; i < menu.Length; i++)
				{
					if (!livelist.ContainsKey(menu[i].Key))
					{
						livelist[menu[i].Key] = menu[i];
						Utility.Add(ref appearList, menu[i]);
					}
				}
			}

			// Events are raised outside the lock. Listeners see dropped articles before the
			// articles are marked dropped.
			if (dropList != null)
			{
				if (OnArticlesDisappeared != null)
					OnArticlesDisappeared(dropList.ToArray());
				foreach (var ainfo in dropList)
				{
					var a = service.FindArticle(ainfo.Key);
					if (a != null)
						a.SetDropped();
				}
			}

			if (appearList != null)
			{
				if (OnNewArticlesAppeared != null)
					OnNewArticlesAppeared(appearList.ToArray());
			}
		}
	}
}

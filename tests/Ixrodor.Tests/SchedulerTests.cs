/*
 * Runs a DataScheduler on top of a DataManager and checks what it does with comments that tests
 * write to local boards and read through an article reader. The scheduler hands them back through
 * OnEnqueue, where a handler can drop or swap a message, and through OnSchedule when it releases
 * them. Most tests subscribe their handlers and call Start before adding the article and reading.
 * The last test checks the manager's time correction alone, with no scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Ixrodor.Tests.LocalBoards;

namespace Ixrodor.Tests
{
	/// <summary>
	/// Comments read from the stand-in plug-in reach DataScheduler through DataManager.
	/// </summary>
	public class SchedulerTests
	{
		/// <summary>
		/// Upper bound for each wait, so a scheduler that never releases fails the test instead of
		/// hanging it.
		/// </summary>
		static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

		static string Delay(DataManager manager)
		{
			// Returns the delay setting as text, such as "00:00:02/M" in constant mode or
			// "00:00:15/A" after switching to dynamic mode.
			return manager.Query(NetworkQueries.ScheduleDelay, null, null);
		}

		[Fact]
		public void ReadCommentsAreScheduledByPostTimeAfterDelay()
		{
			var now = DateTime.UtcNow;
			// Comments get numbers 1 to 3 in this order; sorted by post time (0.5, 0.8, 1.0 s)
			// they come out as 2, 3, 1.
			var posts = new[] { now.AddSeconds(1), now.AddSeconds(0.5), now.AddSeconds(0.8) };
			var url = Write("sched", "a", "Title", posts.Select((t, i) => Line("u" + (i + 1), t, "c")).ToArray());
			var article = GetArticle(url);
			var manager = new DataManager(article.Service);
			var released = new List<Tuple<int, DateTime>>();
			using (var scheduler = new DataScheduler(manager))
			using (var all = new CountdownEvent(3))
			{
				// The countdown of 3 lets the test block until every comment has been released.
				scheduler.OnSchedule += m => { released.Add(Tuple.Create(m.Contents.Number, DateTime.UtcNow)); all.Signal(); };
				scheduler.Start();
				manager.AddArticle(article, false);
				article.CreateReader().GetNewComments();
				Assert.True(all.Wait(Patience));
				Assert.Equal(new[] { 2, 3, 1 }, released.Select(r => r.Item1));
				// Numbers start at 1, so posts[number - 1] is that comment's post time; no comment
				// is released before that time plus the delay.
				Assert.All(released, r => Assert.True(r.Item2 >= posts[r.Item1 - 1] + scheduler.CurrentDelay));
			}
		}

		[Fact]
		public void DelayModes()
		{
			var url = Write("modes", "a", "Title", Line("al", DateTime.UtcNow, "now"));
			var article = GetArticle(url);
			var manager = new DataManager(article.Service);
			using (var scheduler = new DataScheduler(manager))
			using (var released = new ManualResetEventSlim())
			{
				Assert.Equal("00:00:02/M", Delay(manager));
				scheduler.SetIntervalModeToDynamic();
				Assert.Equal("00:00:15/A", Delay(manager));
				// A negative constant interval is rejected.
				Assert.Throws<ArgumentOutOfRangeException>(() => scheduler.SetIntervalModeToConstant(TimeSpan.FromSeconds(-1)));

				scheduler.OnSchedule += m => released.Set();
				scheduler.Start();
				manager.AddArticle(article, false);
				article.CreateReader().GetNewComments();
				// In dynamic mode, a comment posted just now is still held after 300 ms; switching
				// to a zero constant interval releases it within 3 s.
				Assert.False(released.Wait(300));
				scheduler.SetIntervalModeToConstant(TimeSpan.Zero);
				Assert.True(released.Wait(TimeSpan.FromSeconds(3)));
				Assert.Equal("00:00:00/M", Delay(manager));
			}
		}

		[Fact]
		public void EnqueueFilterDropsReplacesAndSeesTimeover()
		{
			var now = DateTime.UtcNow;
			var url = Write("filter", "a", "Title", Line("al", now, "drop"), Line("bo", now, "swap"), Line("cy", now.AddSeconds(-30), "old"));
			var article = GetArticle(url);
			var manager = new DataManager(article.Service);
			var timeover = new List<string>();
			var scheduled = new List<string>();
			using (var scheduler = new DataScheduler(manager))
			{
				scheduler.SetIntervalModeToConstant(TimeSpan.Zero);
				// The message is passed by ref: setting it to null drops it, and assigning a new
				// one replaces it; over marks a timeover comment.
				scheduler.OnEnqueue += (ref Message m, bool over) => {
					if (over) timeover.Add(m.Contents.Body[0]);
					if (m.Contents.Body[0] == "drop") m = null;
					else if (m.Contents.Body[0] == "swap") m = new Message(m.ArticleKey, new CommentContents(m.Contents.Source, "filter", null, null, m.Contents.Time));
				};
				scheduler.OnSchedule += m => { lock (scheduled) scheduled.Add(m.Contents.Author); };
				scheduler.Start();
				manager.AddArticle(article, false);
				var reader = article.CreateReader();
				reader.GetNewComments();
				Assert.True(SpinWait.SpinUntil(() => scheduled.Count == 2, Patience));
				// "drop" never arrives and "swap" comes back under author "filter"; sorting by
				// author makes the check ignore release order.
				Assert.Equal(new[] { "cy", "filter" }, scheduled.OrderBy(author => author));
				// 30 s is within the service's 60 s retrieve interval, but past a channel's 10 s.
				Assert.Empty(timeover);
				manager.ChannelManager = new ChannelManager { Duration = TimeSpan.FromSeconds(10) };
				Append("filter", "a", Line("dy", now.AddSeconds(-30), "older"));
				// Only the appended comment is new to this reader, so timeover ends up holding
				// just "older".
				reader.GetNewComments();
				Assert.Equal(new[] { "older" }, timeover);
			}
		}

		[Fact]
		public void SuppressedCommentsNeedWatchingOrScheduleAll()
		{
			// The scheduler is never started here, so only OnEnqueue is observed.
			var manager = new DataManager(LocalBoards.Service);
			var enqueued = new List<string>();
			using (var scheduler = new DataScheduler(manager))
			{
				scheduler.OnEnqueue += (ref Message m, bool over) => enqueued.Add(m.ArticleKey.Name);
				Func<string, Article> read = name => {
					var article = GetArticle(Write("suppress", name, "Title " + name, Line("al", DateTime.UtcNow, "hi")));
					// AddArticle is called with true, so "plain" is neither enqueued nor given a
					// title. Watching its key, or setting ScheduleAllComments, lets the comment
					// through and sets the title.
					manager.AddArticle(article, true);
					if (name == "watched") scheduler.AddWatchingArticle(article.Key);
					if (name == "all") scheduler.ScheduleAllComments = true;
					article.CreateReader().GetNewComments();
					return article;
				};
				Assert.Null(read("plain").Title);
				Assert.Equal("Title watched", read("watched").Title);
				Assert.Equal("Title all", read("all").Title);
				Assert.Equal(new[] { "watched", "all" }, enqueued);
			}
		}

		[Fact]
		public void DisposeStopsPostingThread()
		{
			var url = Write("dispose", "a", "Title", Line("al", DateTime.UtcNow, "late"));
			var article = GetArticle(url);
			var manager = new DataManager(article.Service);
			// Disposing a scheduler that was never started must also return.
			Assert.True(Task.Run(() => new DataScheduler(manager).Dispose()).Wait(Patience));

			var scheduler = new DataScheduler(manager);
			var scheduled = 0;
			scheduler.SetIntervalModeToConstant(TimeSpan.Zero);
			scheduler.OnSchedule += m => scheduled++;
			scheduler.Start();
			// After Dispose, reading comments must not raise OnSchedule; the 100 ms sleep gives a
			// late release time to happen.
			Assert.True(Task.Run(() => scheduler.Dispose()).Wait(Patience));
			manager.AddArticle(article, false);
			article.CreateReader().GetNewComments();
			Thread.Sleep(100);
			Assert.Equal(0, scheduled);
		}

		[Fact]
		public void CorrectedTimeAppliesArticleOffset()
		{
			var article = GetArticle(Write("corrected", "a", "Title", Line("al", DateTime.UtcNow, "hi")));
			var manager = new DataManager(article.Service);
			var time = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
			// Before any read, the article has no offset, so the time comes back unchanged.
			Assert.Equal(time, manager.GetCorrectedTime(article.Key, time));
			var archive = article.CreateReader().GetNewComments();
			var corrected = manager.GetCorrectedTime(article.Key, time);
			// After a read, the offset is the archive's ResponseTime minus its ServerTime, added
			// to the given time.
			Assert.Equal(time + (archive.ResponseTime.Value - archive.ServerTime.Value), corrected);
			Assert.True(corrected > time);
			// An article key the manager doesn't know leaves the time unchanged.
			Assert.Equal(time, manager.GetCorrectedTime(ArticleKey.Parse("http://localhost/corrected/unknown"), time));
		}
	}
}

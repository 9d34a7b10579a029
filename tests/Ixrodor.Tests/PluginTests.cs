using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;
using static Ixrodor.Tests.LocalBoards;

namespace Ixrodor.Tests
{
	/// <summary>
	/// The jobs that go through a plug-in, found by Service.Services as the stand-in libLocalBoard.
	/// </summary>
	public class PluginTests
	{
		/// <summary>
		/// Fixed UTC time for comment lines; written in round-trip form and parsed back as UTC, it
		/// compares equal to the times read.
		/// </summary>
		static readonly DateTime T0 = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

		class TimingOutReader : ArticleReaderBase
		{
			public override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state)
			{
				// A WebException with Timeout status; GetNewComments is expected to turn it into a
				// TimeoutException that wraps it.
				handler(null, new WebException("slow", WebExceptionStatus.Timeout), state);
			}

			public override void Reset()
			{
			}

			protected override void DisposeImpl()
			{
			}
		}

		class FailingSession : PostingSession
		{
			public Exception Error;

			public override ArticleDesc ArticleDesc { get { return default(ArticleDesc); } }
			public override string Author { get { return null; } }
			public override string Trip { get { return null; } }
			public override string Mail { get { return null; } }
			public override string[] Body { get { return null; } }

			protected override string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy)
			{
				// Throws whatever Error holds; PostMessage is expected to return null for web and
				// timeout errors and let others out.
				throw Error;
			}
		}

		static string[] Names(IEnumerable<ArticleInfo> infos)
		{
			// Article names as their keys give them, for comparing event lists.
			return infos.Select(info => info.Key.Name).ToArray();
		}

		[Fact]
		public void ParseUrlFindsPluginAndDescs()
		{
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			// A localhost URL with two path segments yields both descs; with one segment only the
			// board desc is set and adesc stays null.
			var service = Service.ParseUrl("http://localhost/parse/a1", out bdesc, out adesc);
			Assert.Same(LocalBoards.Service, service);
			Assert.Equal(BoardKey.Parse("http://localhost/parse"), bdesc.Value.Key);
			Assert.Equal(ArticleKey.Parse("http://localhost/parse/a1"), adesc.Value.Key);
			Assert.Same(service, Service.ParseUrl("http://localhost/parse/", out bdesc, out adesc));
			Assert.Null(adesc);
			// A relative URL and a foreign host both make ParseUrl return null, leaving bdesc
			// null.
			Assert.Null(Service.ParseUrl("/parse/a1", out bdesc, out adesc));
			Assert.Null(Service.ParseUrl("http://example.com/parse/a1", out bdesc, out adesc));
			Assert.Null(bdesc);

			service.ParseUrl(new Uri("http://localhost/parse/a1"), out bdesc, out adesc);
			// Searches find nothing until GetBoard and GetArticle have made the objects, and then
			// find those same instances.
			Assert.Null(Service.SearchBoard(bdesc.Value.Key));
			Assert.Null(Service.SearchArticle(adesc.Value.Key));
			var board = service.GetBoard(bdesc.Value);
			var article = service.GetArticle(adesc.Value);
			Assert.Same(board, Service.SearchBoard(bdesc.Value.Key));
			Assert.Same(article, Service.SearchArticle(adesc.Value.Key));
		}

		[Fact]
		public void ProviderListsBoardFolders()
		{
			Write("listed", "a", "A");
			// Single holds because only the local provider is composed in the test run.
			var provider = Provider.Providers.Single();
			// Boards are folders under the shared root, so other tests' boards are in the same
			// menu and this one is picked by name.
			var info = provider.CreateBoardMenu().Single(i => i.Name == "listed");
			BoardInfo[] menu = null;
			provider.CreateBoardMenu((result, error) => menu = result);
			Assert.Contains(info, menu);
			var snapshot = provider.CreateSnapshot();
			Assert.Contains(info, snapshot.BoardCollection);
			// The snapshot just made becomes the provider's LatestSnapshot.
			Assert.Same(snapshot, provider.LatestSnapshot);
			var board = info.GetBoard();
			Assert.Equal("listed", board.Title);
			Assert.Same(board, Service.SearchBoard(info.Key));
		}

		[Fact]
		public void BoardSnapshotsListArticles()
		{
			Write("menu", "a1", "First", Line("al", T0, "hi"), Line("bo", T0.AddMinutes(1), "yo"));
			var board = GetBoard("menu");
			var updates = 0;
			board.OnUpdated += (container, snapshot) => updates++;
			var info = board.CreateSnapshot().ArticleCollection.Single();
			Assert.Equal("First", info.Title);
			Assert.Equal(2, info.CommentCount);
			// The title is the file's first line, the count is its number of comment lines, and
			// the creation date is comment 1's time field.
			Assert.Equal(T0, info.CreationDate);

			BoardSnapshot byCallback = null, latest = null;
			board.CreateSnapshot((result, error) => byCallback = result);
			board.QueryLatestSnapshot((result, error) => latest = result);
			// Snapshots made: 1 + 1 + 10 = 12 updates, so neither QueryLatestSnapshot call fetched
			// a new one; the board keeps 10 of the 12.
			Assert.Same(byCallback, latest);
			Assert.Same(byCallback, board.QueryLatestSnapshot());
			for (var i = 0; i < 10; i++)
				board.CreateSnapshot();
			Assert.Equal(12, updates);
			Assert.Equal(10, board.SnapshotCount);

			// A failed fetch reaches the callback as its error and is not kept as a snapshot.
			var missing = GetBoard("missing");
			Exception error = null;
			missing.CreateSnapshot((result, e) => error = e);
			// Listing a folder that was never written throws DirectoryNotFoundException; the
			// callback form hands it over, the direct form throws it.
			Assert.IsType<DirectoryNotFoundException>(error);
			Assert.Throws<DirectoryNotFoundException>(() => missing.CreateSnapshot());
			Assert.False(missing.HasSnapshot);
		}

		[Fact]
		public void NewMenuRaisesAppearedAndDisappeared()
		{
			Write("live", "a", "A");
			Write("live", "b", "B");
			var board = GetBoard("live");
			var appeared = new List<string>();
			var disappeared = new List<string>();
			board.OnNewArticlesAppeared += infos => appeared.AddRange(Names(infos));
			board.OnArticlesDisappeared += infos => disappeared.AddRange(Names(infos));
			var article = board.CreateSnapshot().ArticleCollection.Single(i => i.Key.Name == "b").GetArticle();
			var events = new List<string>();
			article.OnDropped += a => events.Add("dropped");
			article.OnTerminated += a => events.Add("terminated");
			// The first snapshot reports every listed article as appeared, in file-name order.
			Assert.Equal(new[] { "a", "b" }, appeared);

			File.Delete(PathOf("live", "b"));
			Write("live", "c", "C");
			board.CreateSnapshot();
			Assert.Equal(new[] { "a", "b", "c" }, appeared);
			Assert.Equal(new[] { "b" }, disappeared);
			// The disappearance of b first drops the article object taken from it, then terminates
			// it.
			Assert.Equal(new[] { "dropped", "terminated" }, events);
			Assert.True(article.IsDropped);

			File.Delete(PathOf("live", "a"));
			File.Delete(PathOf("live", "c"));
			board.CreateSnapshot();
			// Emptying the folder adds nothing to disappeared, which still holds only b.
			Assert.Equal(new[] { "b" }, disappeared);
		}

		[Fact]
		public void CommentsPerMinuteFromSnapshotsOrCreationDate()
		{
			var created = DateTime.UtcNow.AddMinutes(-10);
			Write("cpm", "a", "A", Line("al", created, "hi"));
			var board = GetBoard("cpm");
			// No snapshot yet, so there are no rates at all: null rather than an empty map.
			Assert.Null(board.GetCpmForEachArticles());

			var first = board.CreateSnapshot();
			// With one snapshot the rate comes from the creation date: 1 comment over about 10
			// minutes is about 0.1 per minute.
			Assert.InRange(board.GetCpmForEachArticles().Values.Single().Value, 0.09, 0.11);

			// Keeps the two snapshot timestamps apart, so the time between them is not zero.
			Thread.Sleep(50);
			Append("cpm", "a", Enumerable.Repeat(Line("bo", DateTime.UtcNow, "more"), 5).ToArray());
			var second = board.CreateSnapshot();
			var cpm = board.GetCpmForEachArticles().Single();
			Assert.Equal(6, cpm.Key.CommentCount);
			// With two snapshots the rate is the comments added between them over the minutes
			// between their timestamps: 6 - 1 = 5 comments.
			Assert.Equal(5 / (second.Timestamp - first.Timestamp).TotalMinutes, cpm.Value.Value, 6);
		}

		[Fact]
		public void ReaderReturnsNewCommentsAndArticleFollows()
		{
			var url = Write("read", "a", "Title", Line("al", T0, "one"), Line("bo", T0, "two"));
			var article = GetArticle(url);
			var arrived = new List<int>();
			var lastNumberUpdates = 0;
			article.OnNewCommentArrived += (a, c) => arrived.Add(c.Number);
			article.OnUpdatedLastCommentNumber += a => lastNumberUpdates++;
			var reader = article.CreateReader();

			var first = reader.GetNewComments();
			Assert.Equal(new[] { 1, 2 }, first.Select(c => c.Number));
			// Every comment of the first batch is flagged FirstRetrieve, and WebServer since it
			// came from an article file.
			Assert.All(first, c => Assert.True(c.Type.IsFirstRetrieve() && c.Type.FromWebServer()));
			// Client time is the server time plus the first batch's response time minus its server
			// time.
			Assert.Equal(T0 + (first.ResponseTime.Value - first.ServerTime.Value), article.ConvertTimeFromServerToClient(T0));

			Append("read", "a", Line("cy", T0, "three"));
			var next = reader.GetNewComments();
			Assert.Equal(3, next.Single().Number);
			// Later batches drop the FirstRetrieve flag.
			Assert.False(next[0].Type.IsFirstRetrieve());
			Assert.Empty(reader.GetNewComments());
			Assert.Equal(new[] { 1, 2, 3 }, arrived);
			// The empty third batch raises no update: 2, one for each batch that brought comments.
			Assert.Equal(2, lastNumberUpdates);
			Assert.Equal(3, article.LastCommentNumber);
			Assert.Equal(3, article.GetComments().Length);
			Assert.Equal(new[] { "two" }, article.FindComment(2).Body);
			// Comment 4 is past the last number, so it is not found.
			Assert.Null(article.FindComment(4));
		}

		[Fact]
		public void ChangedAndEndingCommentsRaiseArticleEvents()
		{
			var url = Write("change", "a", "Title", Line("al", T0, "one"));
			var article = GetArticle(url);
			var events = new List<string>();
			article.OnNewCommentArrived += (a, c) => events.Add("new " + c.Body[0]);
			article.OnDifferentCommentArrived += (a, c) => events.Add("different " + c.Body[0]);
			article.OnOverflowed += a => events.Add("overflowed");
			article.OnTerminated += a => events.Add("terminated");
			var reader = article.CreateReader();
			reader.GetNewComments();

			// Each event goes to the comments it is about, whatever the batch's last comment is.
			Write("change", "a", "Title", Line("al", T0, "edited"), Line("bo", T0, "two"));
			// Reset starts the reader at comment 1 again, so the rewritten comment 1 comes back
			// with a different body.
			reader.Reset();
			reader.GetNewComments();
			// Comment 3 is new, while comment 1 as already stored matches and raises nothing; the
			// call returns true.
			Assert.True(article.RegisterComment(new[] { new Comment(3, T0, new[] { "three" }, null, CommentType.Written), article.FindComment(1) }));
			// Comment 4 arrives as new, and its Generated and EndOfArticle flags then mark the
			// article overflowed and terminated.
			article.RegisterComment(new Comment(4, T0, new[] { "over" }, null, CommentType.Generated | CommentType.EndOfArticle));
			Assert.Equal(new[] { "new one", "new two", "different edited", "new three", "new over", "overflowed", "terminated" }, events);
			Assert.True(article.IsOverflow && article.IsTerminated);
		}

		[Fact]
		public void ReadErrorsReachTheCaller()
		{
			Write("errors", "a", "A");
			var missing = GetArticle("http://localhost/errors/missing");
			// The missing file's FileNotFoundException reaches the handler and is thrown again by
			// GetNewComments.
			Assert.Throws<FileNotFoundException>(() => missing.CreateReader().GetNewComments());
			var timeout = Assert.Throws<TimeoutException>(() => new TimingOutReader().GetNewComments());
			// The web timeout surfaces as a TimeoutException carrying the WebException as its
			// InnerException.
			Assert.IsType<WebException>(timeout.InnerException);
		}

		[Fact]
		public void StreamReaderReturnsCommentsWritten()
		{
			// Same line format as an article file; each tab field after the third is one body
			// line, so comment 1 has two.
			var text = "Title\n" + Line("al", T0, "one", "more") + "\n" + Line("bo", T0, "two") + "\n";
			var reader = LocalBoards.Service.CreateArticleReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
			var comments = reader.GetNewComments();
			Assert.Equal(new[] { "one", "more" }, comments[0].Body);
			Assert.Equal(new[] { "two" }, comments[1].Body);
			Assert.All(comments, c => Assert.True(c.Type.FromLocalStream()));
			// The stream was read into memory once when the reader was made, so a second call
			// finds no new lines.
			Assert.Empty(reader.GetNewComments());
		}

		[Fact]
		public void PostedCommentIsReadBack()
		{
			var url = Write("post", "a", "Title", Line("al", T0, "one"));
			var article = GetArticle(url);
			var reader = article.CreateReader();
			reader.GetNewComments();
			var session = LocalBoards.Service.CreatePostingSession(article.Desc, "cy", "cy@example.com", new[] { "posted" });
			// The file held the title and one comment, 2 lines, so the appended comment is number
			// 2, returned as text.
			Assert.Equal("2", session.PostMessage(null, TimeSpan.FromSeconds(5), null));
			var posted = reader.GetNewComments().Single();
			Assert.Equal(2, posted.Number);
			Assert.Equal(new[] { "posted" }, posted.Body);

			// Web and timeout errors make PostMessage return null; an IOException is let out.
			Assert.Null(new FailingSession { Error = new WebException("down") }.PostMessage(null, TimeSpan.Zero, null));
			Assert.Null(new FailingSession { Error = new TimeoutException() }.PostMessage(null, TimeSpan.Zero, null));
			Assert.Throws<IOException>(() => new FailingSession { Error = new IOException() }.PostMessage(null, TimeSpan.Zero, null));
		}

		[Fact]
		public void ContentsAndTypeOfReadComments()
		{
			Write("contents", "a", "Title", Line("al", T0, "one"), Line("bo", T0.AddMinutes(1), "two"));
			var info = GetBoard("contents").CreateSnapshot().ArticleCollection.Single();
			var article = info.GetArticle();
			Assert.Equal("Title", article.Title);
			var service = LocalBoards.Service;
			var comments = article.CreateReader().GetNewComments();
			var first = service.ExtractCommectContents(article.Key, comments[0]);
			var second = service.ExtractCommectContents(article.Key, comments[1]);
			Assert.Equal("al", first.Author);
			Assert.Equal("al@example.com", first.Mail);
			Assert.Equal(T0, first.Time);
			Assert.Equal("Title", first.ArticleTitle);
			Assert.Equal(T0.AddMinutes(1), second.Time);
			// Only comment 1 carries the title, as its fourth data field; comment 2 gets null.
			Assert.Null(second.ArticleTitle);
			// Three data fields and a non-empty body make Written.
			Assert.Equal(CommentType.Written, service.CheckCommentType(2, comments[1].Body, comments[1].Data));
		}
	}
}

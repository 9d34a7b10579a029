/*
 * Checks value types and small models with no plug-in involved: how ArticleRanking sorts articles
 * into groups across two updates, which parts of a Comment take part in ==, the CommentType flag
 * checks, and how board and article keys parse, compare and give their names.
 */
using System;
using Xunit;

namespace Ixrodor.Tests
{
	public class ModelTests
	{
		static ArticleInfo Info(string name)
		{
			var key = ArticleKey.Parse("http://localhost/b/" + name);
#pragma warning disable 612
			// No service and no creation date, comment count 1; the ranking test uses these infos
			// only as distinct articles.
			return new ArticleInfo(null, new ArticleDesc(key, "localhost", "b", name), name, 1, null);
#pragma warning restore 612
		}

		static Comment Make(CommentType type, string[] body, string[] data)
		{
			// UTC time; the last assertion of the equality test shows a local DateTime makes the
			// constructor throw ArgumentException.
			return new Comment(1, DateTime.UtcNow, body, data, type);
		}

		[Fact]
		public void RankingUpdateSortsArticlesIntoGroups()
		{
			var ranking = new ArticleRanking();
			ArticleInfo a = Info("a"), b = Info("b"), c = Info("c");
			// Each update returns a count: 2 for the first list, 3 after a leaves, b stays and c
			// arrives.
			Assert.Equal(2, ranking.Update(new[] { a, b }));
			Assert.Equal(3, ranking.Update(new[] { b, c }));
			// a, missing from the second list, is dropped; b, in both, is rising; c, new, is
			// coming; nothing is stable or descending after two updates.
			Assert.Equal(new[] { a }, ranking.DroppedArticles);
			Assert.Equal(new[] { b }, ranking.RisingArticles);
			Assert.Equal(new[] { c }, ranking.ComingArticles);
			Assert.Empty(ranking.StableArticles);
			Assert.Empty(ranking.DescentArticles);
		}

		[Fact]
		public void CommentEqualityComparesNumberEssentialTypeBodyAndData()
		{
			var body = new[] { "hello" };
			var written = Make(CommentType.Written, body, null);
			// Source flags such as WebServer don't affect equality, and a separate body array with
			// the same lines still compares equal.
			Assert.True(written == Make(CommentType.Written | CommentType.WebServer, new[] { "hello" }, null));
			Assert.False(written == Make(CommentType.Deleted, body, null));
			Assert.False(written == Make(CommentType.Written, new[] { "bye" }, null));
			Assert.False(written == Make(CommentType.Written, body, new[] { "x" }));
			// Same type, body and data but a different number is not equal.
			Assert.False(written == new Comment(2, DateTime.UtcNow, body, null, CommentType.Written));
			Assert.True(Make(CommentType.Written, body, new[] { "x" }) == Make(CommentType.Written, body, new[] { "x" }));
			// Comparing with null gives false instead of throwing.
			Assert.False(written == null);
			Assert.Throws<ArgumentException>(() => new Comment(1, DateTime.Now, body, null, CommentType.Written));
		}

		[Fact]
		public void CommentTypeChecks()
		{
			var type = CommentType.Written | CommentType.LocalStream | CommentType.FirstRetrieve;
			// Each check picks out its own flag from a combined value.
			Assert.True(type.IsWritten() && type.FromLocalStream() && type.IsFirstRetrieve());
			Assert.False(type.IsInvalid() || type.IsDeleted() || type.IsEndOfArticle() || type.FromWebServer());
			Assert.True(CommentType.Invalid.IsInvalid());
			// EndOfArticle is still found when combined with Generated.
			Assert.True((CommentType.Generated | CommentType.EndOfArticle).IsEndOfArticle());
		}

		[Fact]
		public void KeysParseCompareAndName()
		{
			var board = BoardKey.Parse("http://localhost/news/");
			Assert.Equal("news", board.Name);
			// Host case and a missing trailing slash don't change the key.
			Assert.Equal(BoardKey.Parse("http://LOCALHOST/news"), board);
			var article = ArticleKey.Parse("http://localhost/news/123/");
			// The trailing slash of the article URL is not part of its name.
			Assert.Equal("123", article.Name);
			Assert.True(article == new ArticleKey(board, "123"));
			Assert.True(article != ArticleKey.Parse("http://localhost/news/124"));
			// The default key equals Invalid and prints as a placeholder URL, but reading its Name
			// throws NullReferenceException.
			Assert.True(ArticleKey.Invalid == default(ArticleKey));
			Assert.True(ArticleKey.Invalid.IsInvaild);
			Assert.Equal("http://invalid.example/", ArticleKey.Invalid.ToString());
			Assert.Throws<NullReferenceException>(() => ArticleKey.Invalid.Name);
			Assert.Throws<ArgumentNullException>(() => ArticleKey.Parse(null));
		}
	}
}

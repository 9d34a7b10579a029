using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ixrodor.Tests
{
	/// <summary>
	/// One temporary data root for the stand-in plug-in for the whole run (the setting is
	/// process-wide and the services are composed once); each test writes its own board folder.
	/// </summary>
	static class LocalBoards
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixrodor-tests-" + Guid.NewGuid().ToString("N"));

		static LocalBoards()
		{
			Directory.CreateDirectory(Root);
			Environment.SetEnvironmentVariable("LOCALBOARD_ROOT", Root);
			AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Root, true);
		}

		public static Service Service
		{
			get { return Service.Services.Single(); }
		}

		public static string PathOf(string board, string article)
		{
			return Path.Combine(Root, board, article + ".txt");
		}

		/// <summary>Writes an article file and returns its URL.</summary>
		public static string Write(string board, string article, string title, params string[] comments)
		{
			Directory.CreateDirectory(Path.Combine(Root, board));
			File.WriteAllLines(PathOf(board, article), new[] { title }.Concat(comments));
			return "http://localhost/" + board + "/" + article;
		}

		public static void Append(string board, string article, params string[] comments)
		{
			File.AppendAllLines(PathOf(board, article), comments);
		}

		public static string Line(string author, DateTime time, params string[] body)
		{
			var fields = new[] { author, author + "@example.com", time.ToString("o", CultureInfo.InvariantCulture) };
			return string.Join("\t", fields.Concat(body));
		}

		public static Board GetBoard(string board)
		{
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			return Service.ParseUrl("http://localhost/" + board + "/", out bdesc, out adesc).GetBoard(bdesc.Value);
		}

		public static Article GetArticle(string url)
		{
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			return Service.ParseUrl(url, out bdesc, out adesc).GetArticle(adesc.Value);
		}
	}
}

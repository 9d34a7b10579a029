using System;
using System.IO;
using System.Threading;
using Ixrodor;

/// <summary>
/// Usage: no URL lists the boards of every provider; a board URL lists its articles with their
/// comments per minute; an article URL prints its comments as DataScheduler releases them.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		// The library looks for plug-ins (lib*.dll) in the working directory.
		Directory.SetCurrentDirectory(AppContext.BaseDirectory);

		if (args.Length == 0)
		{
			foreach (var provider in Provider.Providers)
			{
				Console.WriteLine(provider.Title);
				foreach (var board in provider.CreateBoardMenu())
					Console.WriteLine("  {0} {1}", board, board.Desc.WebEntityUrl);
			}
			return 0;
		}

		BoardDesc? bdesc;
		ArticleDesc? adesc;
		var service = Service.ParseUrl(args[0], out bdesc, out adesc);
		if (service == null)
		{
			Console.Error.WriteLine("No plug-in reads {0}", args[0]);
			return 1;
		}

		if (adesc == null)
		{
			var board = service.GetBoard(bdesc.Value);
			var snapshot = board.CreateSnapshot();
			var cpm = board.GetCpmForEachArticles();
			foreach (var info in snapshot.ArticleCollection)
			{
				double? rate;
				cpm.TryGetValue(info, out rate);
				Console.WriteLine("{0} {1} {2:0.000} comments/min", info, info.Desc.WebEntityUrl, rate);
			}
			return 0;
		}

		// The comments read go through DataManager to DataScheduler, which releases each one once
		// its post time plus the delay has passed.
		var article = service.GetArticle(adesc.Value);
		var manager = new DataManager(service);
		using (var scheduler = new DataScheduler(manager))
		using (var scheduled = new SemaphoreSlim(0))
		{
			scheduler.OnSchedule += message =>
			{
				var contents = message.Contents;
				Console.WriteLine("{0} {1} [{2:u}]", contents.Number, contents.Author, contents.Time);
				foreach (var line in contents.Body)
					Console.WriteLine("    {0}", line);
				scheduled.Release();
			};
			Console.WriteLine("Delay: {0}", manager.Query(NetworkQueries.ScheduleDelay, null, null));
			scheduler.Start();
			manager.AddArticle(article, false);
			var comments = article.CreateReader().GetNewComments();
			for (var i = 0; i < comments.Count; i++)
				scheduled.Wait();
		}
		return 0;
	}
}

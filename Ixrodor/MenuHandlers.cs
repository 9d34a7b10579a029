/*
 * Callback signatures for asynchronous article-menu and board-menu results, each carrying a
 * possible error.
 */
using System;

namespace Ixrodor
{
	public delegate void ArticleMenuHandlerRaw(ArticleInfo[] result, DateTime? serverTime, Exception error);
	public delegate void ArticleMenuHandler(ArticleMenu result, Exception error);

	public delegate void BoardMenuHandler(BoardInfo[] menu, Exception exception);
}

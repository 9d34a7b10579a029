/*
 * Declares the callback signature for handlers that receive a single Article.
 */
namespace Ixrodor
{
	public delegate void ArticleEventHandler(Article article);
}

namespace Ixrodor
{
	/// <summary>
	/// A comment's contents with the article it came from, as DataScheduler releases it.
	/// </summary>
	public class Message
	{
		public readonly ArticleKey ArticleKey;
		public readonly CommentContents Contents;

		public Message( ArticleKey articleKey, CommentContents contents )
		{
			this.ArticleKey = articleKey;
			this.Contents = contents;
		}
	}
}

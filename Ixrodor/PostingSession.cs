/*
 * Abstract post to an article: subclasses supply the target, the author fields, the body and the
 * actual send. PostMessage turns a TimeoutException or WebException into a null return, while
 * other exceptions propagate.
 */
namespace Ixrodor {
	using System;

	public abstract class PostingSession {
		public abstract ArticleDesc ArticleDesc { get; }
		public abstract string Author { get; }
		public abstract string Trip { get; }
		public abstract string Mail { get; }
		public abstract string[] Body { get; }

		protected abstract string PostMessageImpl(PostingContext context, TimeSpan timeout, System.Net.IWebProxy proxy);

		public string PostMessage(PostingContext context, TimeSpan timeout, System.Net.IWebProxy proxy) {
			try {
				return PostMessageImpl(context, timeout, proxy);
			} catch (TimeoutException) {
				return null;
			} catch (System.Net.WebException) {
				return null;
			}
		}
	}
}

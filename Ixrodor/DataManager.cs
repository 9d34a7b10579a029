using System;
using System.Collections.Generic;

namespace Ixrodor
{
	/// <summary>
	/// Relays the comments of the articles handed to it, and answers queries by name through the
	/// handlers registered for them.
	/// </summary>
	public class DataManager
	{
		public delegate void CommentHandler( ArticleKey articleKey, Comment comment );
		public delegate string QueryHandler( DataManager manager, string query, string source, string[] args );

		private readonly Service service;
		private readonly Dictionary<string, QueryHandler> queryHandlers = new Dictionary<string, QueryHandler>();

		public event CommentHandler OnReceiveComment;
		public event CommentHandler OnSupressComment;

		public DataManager( Service service )
		{
			this.service = service;
		}

		public Service Service
		{
			get { return service; }
		}

		public ChannelManager ChannelManager { get; set; }

		public void RegisterQueryHandler( string query, QueryHandler handler )
		{
			lock ( queryHandlers ) {
				queryHandlers[ query ] = handler;
			}
		}

		/// <summary>Returns null when no handler is registered for the query.</summary>
		public string Query( string query, string source, string[] args )
		{
			QueryHandler handler;
			lock ( queryHandlers ) {
				if ( !queryHandlers.TryGetValue( query, out handler ) ) {
					return null;
				}
			}
			return handler( this, query, source, args );
		}

		public DateTime GetCorrectedTime( ArticleKey articleKey, DateTime time )
		{
			Article article = service.FindArticle( articleKey );
			if ( article == null ) {
				return time;
			}
			return article.ConvertTimeFromServerToClient( time );
		}

		/// <summary>
		/// Each new comment of the article goes to OnReceiveComment, or to OnSupressComment when
		/// suppressed.
		/// </summary>
		public void AddArticle( Article article, bool suppressed )
		{
			article.OnNewCommentArrived += delegate( Article source, Comment comment ) {
				CommentHandler handler = suppressed ? OnSupressComment : OnReceiveComment;
				if ( handler != null ) {
					handler( source.Key, comment );
				}
			};
		}
	}
}

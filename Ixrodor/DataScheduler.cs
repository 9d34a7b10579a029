/*
 * Comments raised by the data manager become messages that are held back and released once their
 * corrected post time plus the current delay has passed. The manager's comment events call
 * ProcessComment, which may refresh the delay estimate, lets OnEnqueue replace or drop the
 * message, and adds it to a locked queue while signalling a wait handle. The thread started by
 * Start moves queued items into a sorted local list and raises OnSchedule for each item that is
 * due. The delay comes from a replaceable interval object: a fixed one when the service needs no
 * scheduling or is set manually, otherwise an estimate built from observed delays.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
	public delegate void MessageFilter( ref Message message, bool timeover );
	public delegate void MessageHandler( Message message );
	public delegate void DelayHandler( DataScheduler scheduler, TimeSpan delay );

	public class DataScheduler : DisposableImpl
	{
		private readonly DataManager manager;
		private readonly Thread threadPost;

		/// <summary>
		/// Auto-reset event that wakes the posting thread when a new item arrives or the interval
		/// mode changes; it is also handed to JoinSafely on dispose.
		/// </summary>
		private readonly EventWaitHandle signalReceive = Chronos.CreateAutoResetEvent( false );
		/// <summary>
		/// Articles whose suppressed comments are still scheduled; guarded by locking the list
		/// itself.
		/// </summary>
		private readonly List<ArticleKey> watchArticles = new List<ArticleKey>();
		/// <summary>
		/// Shared between ProcessComment callers and the posting thread; items are added and
		/// drained under lock(queue).
		/// </summary>
		private readonly List<QueuedItem> queue = new List<QueuedItem>();
		/// <summary>
		/// Replaced as a whole by the SetIntervalMode methods and read by CurrentDelay without a
		/// lock.
		/// </summary>
		private OptimalInterval interval;

		public bool ScheduleAllComments;
		public bool ManualDelay { get; private set; }

		public event MessageFilter OnEnqueue;
		public event MessageHandler OnSchedule;
		public event DelayHandler OnUpdateDelayPrep;
		public event DelayHandler OnUpdateDelayDone;

		public DataScheduler( DataManager manager )
		{
			this.manager = manager;
			this.manager.OnReceiveComment += new DataManager.CommentHandler( manager_OnReceiveComment );
			this.manager.OnSupressComment += new DataManager.CommentHandler( manager_OnSupressComment );
			// Answers the delay query with the delay and the mode letter, e.g. "00:00:15/A" for a
			// 15-second dynamic delay.
			this.manager.RegisterQueryHandler( NetworkQueries.ScheduleDelay, delegate( DataManager sender, string query, string source, string[] args ) {
				return string.Format( "{0}/{1}", CurrentDelay, ( ManualDelay ? "M" : "A" ) );
			} );

			threadPost = Chronos.CreateThread( DoPostComment );

			// Services that need no scheduling get a fixed 2-second delay and report manual mode.
			if ( this.manager.Service.NeedScheduling == false ) {
				SetIntervalModeToConstant( TimeSpan.FromSeconds( 2 ) );
			} else {
				SetIntervalModeToDynamic();
			}
		}

		protected override void DisposeImpl()
		{
			Utility.JoinSafely( threadPost, signalReceive, queue );
		}

		public TimeSpan CurrentDelay
		{
			get { return interval.Current; }
		}

		/// <summary>
		/// Upper bound for a plausible delay: the channel manager's duration when one exists,
		/// otherwise the service's maximum read interval.
		/// </summary>
		private TimeSpan RetrieveInterval
		{
			get
			{
				if ( manager.ChannelManager != null ) {
					return manager.ChannelManager.Duration;
				} else {
					return manager.Service.MaximumReadInterval;
				}
			}
		}

		private void FireUpdateDelayPrep()
		{
			if ( OnUpdateDelayPrep != null ) {
				OnUpdateDelayPrep( this, CurrentDelay );
			}
		}

		private void FireUpdateDelayDone()
		{
			if ( OnUpdateDelayDone != null ) {
				OnUpdateDelayDone( this, CurrentDelay );
			}
		}

		private void manager_OnReceiveComment( ArticleKey articleKey, Comment comment )
		{
			ProcessComment( articleKey, comment, true );
		}

		private void manager_OnSupressComment( ArticleKey articleKey, Comment comment )
		{
			// Suppressed comments are scheduled only when ScheduleAllComments is set or the
			// article is watched; the unlocked Count check is just an early exit.
			if ( !ScheduleAllComments ) {
				if ( watchArticles.Count == 0 ) {
					return;
				}
				lock ( watchArticles ) {
					if ( !watchArticles.Contains( articleKey ) ) {
						return;
					}
				}
			}

			ProcessComment( articleKey, comment, false );
		}

		private void ProcessComment( ArticleKey articleKey, Comment comment, bool updateInterval )
		{
			CommentContents contents = manager.Service.ExtractCommectContents( articleKey, comment );
			if ( contents.Time == null ) {
				return;
			}

			DateTime post = manager.GetCorrectedTime( articleKey, contents.Time.Value );
			DateTime now = Chronos.UtcNow;
			TimeSpan elapsed = now - post.ToUniversalTime();
			// Only received comments that are not a first retrieve feed the delay estimate;
			// suppressed ones never change it.
			if ( updateInterval && !comment.Type.IsFirstRetrieve() ) {
				if ( interval.Update( elapsed, RetrieveInterval ) ) {
					FireUpdateDelayDone();
				}
			}
			if ( !string.IsNullOrEmpty( contents.ArticleTitle ) ) {
				var article = manager.Service.FindArticle( articleKey );
				if ( article != null ) {
					article.Title = contents.ArticleTitle;
				}
			}

			Message m = new Message( articleKey, contents );

			// Example: RetrieveInterval 60 s and delay 15 s give max 60, so a comment posted 75 s
			// ago is flagged as time over.
			double max = Math.Max( RetrieveInterval.TotalSeconds, CurrentDelay.TotalSeconds );
			bool isTimeOver = elapsed.TotalSeconds > max;

			// The filter may swap the message through ref or set it to null to drop it.
			if ( OnEnqueue != null ) {
				OnEnqueue( ref m, isTimeOver );
				if ( m == null ) {
					return;
				}
			}
			lock ( queue ) {
				// Checking Disposed inside the lock stops items from being added once disposal has
				// begun.
				if ( base.Disposed ) {
					return;
				}
				queue.Add( new QueuedItem( m, post ) );
				signalReceive.Set();
			}
		}

		public void AddWatchingArticle( ArticleKey article )
		{
			lock ( watchArticles ) {
				watchArticles.Add( article );
			}
		}

		public void SetIntervalModeToDynamic()
		{
			interval = new DynamicInterval();
			ManualDelay = false;
			signalReceive.Set();
		}

		public void SetIntervalModeToConstant( TimeSpan interval )
		{
			// Negative spans are rejected; zero is accepted and releases each message as soon as
			// the thread sees it.
			if ( interval.TotalMinutes < 0 ) {
				throw new ArgumentOutOfRangeException();
			}
			this.interval = new ConstantInterval( interval );
			ManualDelay = true;
			signalReceive.Set();
		}

		public void Start()
		{
			threadPost.Start();
		}

		private void DoPostComment()
		{
			Thread.CurrentThread.Name = "SCHED:DoPostComment";
			Thread.CurrentThread.IsBackground = true;

			List<QueuedItem> queued = new List<QueuedItem>();
			while ( !base.Disposed ) {
				// The unlocked Count is only a hint; the lock then drains everything and the sort
				// puts the earliest post time first.
				if ( queue.Count > 0 ) {
					lock ( queue ) {
						queued.AddRange( queue );
						queue.Clear();
					}
					queued.Sort();
				}

				while ( queued.Count > 0 ) {
					QueuedItem q = queued[ 0 ];
					// Since the list is sorted, the loop stops at the first item not yet due;
					// CurrentDelay is reread each time, so a mode change applies at once.
					if ( q.Time + CurrentDelay <= Chronos.UtcNow ) {
						queued.RemoveAt( 0 );
						if ( OnSchedule != null ) {
							OnSchedule( q.Message );
						}
					} else {
						break;
					}
				}
				// With nothing pending, wait for a signal; otherwise sleep until the head is due,
				// at most one hour. Example: posted 10:00:00, delay 15 s, now 10:00:05 gives a
				// 10-second wait.
				if ( queued.Count == 0 ) {
					signalReceive.WaitOne();
				} else {
					TimeSpan t = ( queued[ 0 ].Time + CurrentDelay ) - Chronos.UtcNow;
					if ( t > TimeSpan.Zero ) {
						if ( t.TotalHours > 1 ) {
							t = TimeSpan.FromHours( 1 );
						}
						signalReceive.WaitOne( t );
					}
				}
			}
		}

		private struct QueuedItem : IComparable<QueuedItem>
		{
			public readonly Message Message;
			public readonly DateTime Time;

			public QueuedItem( Message msg, DateTime time )
			{
				this.Message = msg;
				this.Time = time;
			}

			#region IComparable<QueuedItem> メンバ

			public int CompareTo( QueuedItem other )
			{
				return Time.CompareTo( other.Time );
			}
			#endregion
		}
	}

	/// <summary>
	/// Key pairing an article with a comment; the hash XORs the article key's hash with the comment
	/// number.
	/// </summary>
	internal struct CommentCache
	{
		public readonly ArticleKey ArticleKey;
		public readonly Comment Comment;

		public CommentCache( ArticleKey key, Comment comment )
		{
			this.ArticleKey = key;
			this.Comment = comment;
		}

		public override bool Equals( object obj )
		{
			CommentCache a = (CommentCache)obj;
			return this.ArticleKey == a.ArticleKey && this.Comment == a.Comment;
		}

		public override int GetHashCode()
		{
			return this.ArticleKey.GetHashCode() ^ this.Comment.Number;
		}
	}

	class ConstantInterval : OptimalInterval
	{
		private readonly TimeSpan interval;

		public ConstantInterval( TimeSpan interval )
		{
			this.interval = interval;
		}

		public override TimeSpan Current
		{
			get { return interval; }
		}

		/// <summary>
		/// Never reports a change, so OnUpdateDelayDone is not raised in constant mode.
		/// </summary>
		public override bool Update( TimeSpan delay, TimeSpan worstInterval )
		{
			return false;
		}
	}

	/// <summary>
	/// Keeps the largest delay seen in each 30-second window; after a rollover the current delay
	/// becomes slot 1, the newest completed window.
	/// </summary>
	class WindowMaximumInterval : OptimalInterval
	{
		private static readonly TimeSpan LOG_DURATION = TimeSpan.FromSeconds( 30 );
		private const int LOG_LENGTH = 3;

		private TimeSpan currentdelay = TimeSpan.Zero;
		private readonly TimeSpan[] maxdelay = new TimeSpan[ LOG_LENGTH ];
		private DateTime starttime = Chronos.UtcNow;

		public WindowMaximumInterval()
		{
		}

		public override TimeSpan Current
		{
			get
			{
				lock ( this ) {
					return currentdelay;
				}
			}
		}

		public override bool Update( TimeSpan delay, TimeSpan worstInterval )
		{
			DateTime now = Chronos.UtcNow;
			bool updated = false;

			lock ( this ) {
				// Several windows may have passed: 65 s since starttime shifts twice and moves
				// starttime forward 60 s.
				while ( now - starttime > LOG_DURATION ) {
					for ( int n = maxdelay.Length - 1 ; n >= 1 ; n-- ) {
						maxdelay[ n ] = maxdelay[ n - 1 ];
					}
					maxdelay[ 0 ] = TimeSpan.Zero;
					starttime += LOG_DURATION;
					updated = true;
				}
				if ( updated ) {
					currentdelay = maxdelay[ 1 ];
				}

				if ( maxdelay[ 0 ] < delay ) {
					maxdelay[ 0 ] = delay;
				}
			}

			return updated;
		}
	}

	class DynamicInterval : OptimalInterval
	{
		private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds( 20 );
		private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds( 1 );
		private static readonly TimeSpan SamplingTime = TimeSpan.FromSeconds( 20 );

		private TimeSpan currentdelay = TimeSpan.FromSeconds( 15 );
		private DateTime lasttime = Chronos.UtcNow;
		private List<double> delaylist = new List<double>();

		private readonly double[] maxdelaylog = new double[ 4 ];

		public DynamicInterval()
		{
			// 最初は8秒待つ
			maxdelaylog[ 0 ] = 8;
		}

		public override TimeSpan Current
		{
			get
			{
				lock ( this ) {
					return currentdelay;
				}
			}
		}

		public override bool Update( TimeSpan delay, TimeSpan worstInterval )
		{
			// Delays above worstInterval or above twice the current delay are dropped with false;
			// any accepted sample returns true even when the estimate is unchanged.
			if ( delay > worstInterval ) {
				return false;		// あまりに遅すぎる投稿は無視
			}

			DateTime now = Chronos.UtcNow;

			lock ( this ) {
				if ( delay.TotalSeconds > currentdelay.TotalSeconds * 2 ) {
					return false;		// 異常値
				}
				// A new estimate needs at least 10 samples and 20 s since the last switch; the
				// triggering sample is added after the clear and starts the next batch.
				if ( ReadyToSwitch( now, worstInterval ) ) {
					SwitchSample( now, delay );
					UpdateInterval();
				}
				delaylist.Add( delay.TotalSeconds );
			}
			return true;
		}

		private bool ReadyToSwitch( DateTime now, TimeSpan worstInterval )
		{
			if ( delaylist.Count < 10 ) {
				return false;
			}
			if ( now - lasttime < SamplingTime ) {
				return false;
			}
			return true;
		}

		private void SwitchSample( DateTime now, TimeSpan delay )
		{
			double[] array = delaylist.ToArray();
			Array.Sort( array );

			const int P = 80;
			// Example: 10 sorted samples give count 1 + 800/100 = 9; the smallest 9 are averaged,
			// doubled and divided by 0.8, so a 4 s average becomes 10 s.
			int count = 1 + array.Length * P / 100;
			double maxdelay = array.Take( count ).Average() * 2;
			maxdelay /= ( P / 100.0 );

			// Shifts the four-entry history right, dropping the oldest; slot 0 holds the newest
			// value and starts at 8.
			Array.Copy( maxdelaylog, 0, maxdelaylog, 1, maxdelaylog.Length - 1 );
			maxdelaylog[ 0 ] = maxdelay;

			lasttime = now;
			delaylist.Clear();
		}

		private void UpdateInterval()
		{
			// Weighted mean of positive entries capped at 30 s, oldest weighted 1 and newest
			// highest: log [10, 8] gives (8×1 + 10×2) / 3 ≈ 9.33 s, then clamped to 1–20 s.
			double[] delayList = ( from d in maxdelaylog where d > 0 select Math.Min( d, 30.0 ) ).ToArray();
			double delay = 0;
			int n = 1;

			foreach ( var p in delayList.Reverse() ) {
				delay += p * n;
				n++;
			}
			delay = delay / ( delayList.Length * ( delayList.Length + 1 ) / 2 );
			TimeSpan ts = TimeSpan.FromSeconds( delay );
			if ( ts < MinDelay ) {
				ts = MinDelay;
			} else if ( ts > MaxDelay ) {
				ts = MaxDelay;
			}
			currentdelay = ts;
		}
	}
}

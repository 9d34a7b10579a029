/*
 * Routes waits on EventWaitHandleEx through Chronology so their timeouts run on the virtual clock,
 * and drives that clock from a ticker thread. Threads join the worker list when they wait on such
 * a handle or run a queued work item. The ticker advances time only while the started workers are
 * parked in Chronology waits, so a timeout fires once the program goes idle rather than after real
 * time passes. Progress(TimeSpan) runs the ticker up to a target time; Progress() takes one step
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixrodor.Threading;

// Message driven progress emulation
// http://msdn.microsoft.com/en-us/library/ey3f4zhy.aspx

namespace Ixrodor.Threading
{
	internal class ScheduledEvent : IComparable<ScheduledEvent>
	{
		public DateTime Time;
		public EventWaitHandleEx Event;

		public ScheduledEvent(DateTime time, EventWaitHandleEx signal)
		{
			Time = time;
			Event = signal;
		}

		public int CompareTo(ScheduledEvent other)
		{
			return Time.CompareTo(other.Time);
		}
	}

	public class EventWaitHandleEx : EventWaitHandle
	{
		internal readonly EventResetMode Mode;

		public EventWaitHandleEx(bool initialState, EventResetMode mode)
			: base(initialState, mode)
		{
			Mode = mode;
		}

		internal bool WaitInfinity()
		{
			// Calls the base wait directly, so the block is real and does not loop back through
			// the overrides into Chronology.
			return base.WaitOne(Timeout.Infinite);
		}

		public override bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			// A negative timeout waits with no deadline, zero polls the real handle at once, and a
			// positive value becomes a virtual timeout that only ProgressTime can expire.
			Chronos.RegisterSelfThread();

			if (millisecondsTimeout < 0) return Chronology.WaitForSignal(this);
			if (millisecondsTimeout == 0) return base.WaitOne(0);
			return Chronology.WaitForSignal(TimeSpan.FromMilliseconds(millisecondsTimeout), this);
		}

		public override bool WaitOne(int millisecondsTimeout)
		{
			return WaitOne(millisecondsTimeout, false);
		}

		public override bool WaitOne(TimeSpan timeout, bool exitContext)
		{
			// Fractional milliseconds are truncated, so 1.5 ms becomes 1.
			return WaitOne((int)timeout.TotalMilliseconds, exitContext);
		}

		public override bool WaitOne(TimeSpan timeout)
		{
			return WaitOne((int)timeout.TotalMilliseconds);
		}

		public override bool WaitOne()
		{
			return WaitOne(Timeout.Infinite, false);
		}
	}
}

namespace Ixrodor
{
	public static class Chronos
	{
		public readonly static DateTime OriginTime = DateTime.Now;
		public static bool PartialOrderExecution = false;

		private readonly static List<Thread> workers = new List<Thread>();
		private static int dispatchingWorkItems = 0;
		private static Thread ticker = null;
		private static DateTime until = DateTime.MaxValue;
		private static volatile bool autoFinalize = false;

		static bool HasThreadState(this Thread thread, ThreadState state)
		{
			return (thread.ThreadState & state) == state;
		}

		/// <summary>
		/// Polls every 5 ms while it is still the current ticker. Time advances only when no worker
		/// runs, no queued item awaits a pool thread, no worker is blocked outside Chronology and
		/// at least one sits in a Chronology wait. Three such polls in a row are needed, so a
		/// thread passing between two waits does not cause an early jump.
		/// </summary>
		static void undertakeProgress()
		{
			Thread current = Thread.CurrentThread;
			current.Name = "Chronos Time Proressing Thread";
			current.IsBackground = false;
			current.Priority = ThreadPriority.Lowest;

			int tick = 0;
			while (ticker == current)
			{
				// retrieve workers
				Thread[] threads;
				lock (workers)
				{
					threads = workers.ToArray();
				}

				int numberOfWaiting = 0;
				int numberOfBlocking = 0;
				bool othersRunning = false; // Some OS thread is working
				foreach (Thread thread in threads)
				{
					if (thread == current) continue;

					if (thread.HasThreadState(ThreadState.Stopped))
					{
						lock (workers)
						{
							workers.Remove(thread);
						}
					}
					else if (!thread.HasThreadState(ThreadState.Unstarted))
					{
						if (thread.HasThreadState(ThreadState.WaitSleepJoin))
						{
							if (Chronology.IsThreadWaiting(thread))
							{
								++numberOfWaiting;
							}
							else
							{
								++numberOfBlocking;
							}
						}
						else
						{
							othersRunning = true;
						}
					}
				}

				// Running or blocked workers restart the idle count; pending dispatch leaves it
				// unchanged.
				if (othersRunning) { tick = 0; }
				else if (dispatchingWorkItems > 0) { }
				else if (numberOfBlocking > 0) { tick = 0; }
				else if (numberOfWaiting > 0)
				{
					++tick;
					if (tick >= 3)
					{                        
						tick = 0;
						Console.Write("{0}\r", until - Chronology.Now);

						Chronology.ProgressTime();
						if (Chronology.Now >= until)
						{
							break;
						}
					}
				}
				else
				{
					if (autoFinalize)
					{
						break;
					}
					// Else, continue waiting
				}

				Thread.Sleep(5);
			}

			Console.WriteLine("CHRONOS: Exit Progress Thread");
			// Clears ticker only if it still names this thread, so a ticker started meanwhile
			// survives; the null also ends the polling loop in Progress(TimeSpan).
			Interlocked.CompareExchange(ref ticker, null, current);
		}

		public static DateTime Now
		{
			get { return DateTime.Now; }
		}

		public static DateTime UtcNow
		{
			get { return DateTime.UtcNow; }
		}

		public static bool AutoProgressing
		{
			get { return ticker != null; }
			set
			{
				if (value && ticker == null)
				{
					autoFinalize = false;
					ticker = new Thread(undertakeProgress);
					Thread.MemoryBarrier();
					ticker.Start();
				}
				else if (!value && ticker != null)
				{
					// Clearing ticker ends the loop at its next check; Join then waits for the
					// thread to exit.
					Thread tsTicker = ticker;
					ticker = null;
					tsTicker.Join();
				}
			}
		}

		public static bool AutoFinalizing
		{
			get { return autoFinalize; }
			set
			{
				// Ignored while no ticker runs, and starting a ticker resets it to false.
				if (ticker != null)
				{
					autoFinalize = value;
				}
			}
		}

		public static void Progress(TimeSpan time)
		{
			// With the virtual clock at 10:00 and a time of one minute, until is 10:01.
			until = Chronology.Now + time;
			AutoProgressing = true;

			// Leave thread resource to terminate progress thread.
			UnregisterSelfThread();

			// Had this thread stayed registered, its Thread.Sleep would count as blocking outside
			// Chronology and stall the ticker.
			while (AutoProgressing)
			{
				Thread.Sleep(100);
			}

			RegisterSelfThread();
		}

		public static void Progress()
		{
			// Returns zero when only the sentinel is pending, so nothing is printed.
			TimeSpan diff = Chronology.ProgressTime();
			if (diff > TimeSpan.Zero)
			{
				Console.Write("\r[{0:HH:mm:ss}] {1}|", Chronology.Now, Chronology.Now - OriginTime);
			}
		}

		public static void RegisterSelfThread()
		{
			lock (workers)
			{
				if (!workers.Contains(Thread.CurrentThread))
				{
					workers.Add(Thread.CurrentThread);
				}
			}
		}

		public static void UnregisterSelfThread()
		{
			lock (workers)
			{
				workers.Remove(Thread.CurrentThread);
			}
		}

		#region Replacement for Thread

		public static Thread CreateThread(ParameterizedThreadStart start)
		{
			return new Thread(start);
		}

		public static Thread CreateThread(ThreadStart start)
		{
			return new Thread(start);
		}
		#endregion

		#region Replacement for EventWaitHandle

		public static EventWaitHandle CreateAutoResetEvent(bool initialState)
		{
			return new AutoResetEvent(initialState);
		}

		public static EventWaitHandle CreateManualResetEvent(bool initialState)
		{
			return new ManualResetEvent(initialState);
		}

		#endregion

		#region Replacement for Thread.Sleep

		public static void Sleep(TimeSpan timeout)
		{
			Thread.Sleep(timeout);
		}

		public static void Sleep(int milisecondsTimeout)
		{
			Thread.Sleep(milisecondsTimeout);
		}

		#endregion

		#region Replacement for ThreadPool

		public static void QueueUserWorkItem(WaitCallback callback, Object state)
		{
			// Counting before queueing stops the ticker from advancing while the item waits for a
			// pool thread; registering before the decrement leaves no gap where the item is
			// uncounted.
			DispatchingUserWorkItem();
			ThreadPool.QueueUserWorkItem(delegate(Object s)
			{
				DispatchedUserWorkItem();
				try
				{
					callback(s);
				}
				finally
				{
					// An idle pool thread must not hold the clock.
					UnregisterSelfThread();
				}
			}, state);
		}

		public static void QueueUserWorkItem(WaitCallback callback)
		{
			QueueUserWorkItem(callback, null);
		}

		private static void DispatchingUserWorkItem()
		{
			Interlocked.Increment(ref dispatchingWorkItems);
		}

		private static void DispatchedUserWorkItem()
		{
			RegisterSelfThread();
			Interlocked.Decrement(ref dispatchingWorkItems);
		}

		#endregion
	}
}

/*
 * Keeps a virtual clock and a time-sorted list of pending timed wakeups, each pairing a virtual
 * deadline with a wait handle. A timed wait adds its entry, then blocks on the real handle and is
 * listed as waiting while blocked. ProgressTime jumps the clock to the earliest deadline and sets
 * every handle due by then, which releases those waiters. For example, with now at 10:00:00 and
 * waits due at 10:00:05, 10:00:05 and 10:00:08, one call moves now to 10:00:05, sets two handles
 * and returns 5 seconds.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Ixrodor.Threading
{
	static class Chronology
	{
		private readonly static List<ScheduledEvent> signals;
		private readonly static List<Thread> waitings;
		private static DateTime now;

		static Chronology()
		{
			signals = new List<ScheduledEvent>();
			waitings = new List<Thread>();
			now = DateTime.Now;
			// The MaxValue entry keeps signals[0] valid when nothing is pending and stops the
			// release loop in ProgressTime.
			signals.Add(new ScheduledEvent(DateTime.MaxValue, null));   // Sentinel
		}

		public static DateTime Now
		{
			get { return now; }
			set { now = value; }
		}

		public static bool IsThreadWaiting(Thread thread)
		{
			lock (waitings)
			{
				return waitings.Contains(thread);
			}
		}

		internal static bool WaitForSignal(EventWaitHandleEx signal)
		{
			lock (waitings)
			{
				waitings.Add(Thread.CurrentThread);
			}

			bool result = signal.WaitInfinity();

			lock (waitings)
			{
				waitings.Remove(Thread.CurrentThread);
			}

			return result;
		}

		public static bool WaitForSignal(TimeSpan timeout, EventWaitHandleEx signal)
		{
			if (timeout <= TimeSpan.Zero) throw new ArgumentException();

			ScheduledEvent waitingEvent = new ScheduledEvent(now + timeout, signal);

			lock (signals)
			{
				signals.Add(waitingEvent);
				// Sorting after each insert keeps the earliest deadline at index 0, which
				// ProgressTime relies on.
				signals.Sort();
			}

			WaitForSignal(signal);

			lock (signals)
			{
				// ProgressTime removes an entry before setting it, so true means the wait ended
				// before its virtual timeout and false means it timed out. A timeout ends the wait
				// by setting the handle, so a manual-reset handle is reset again.
				if (signals.Remove(waitingEvent)) return true;
				if (signal.Mode == EventResetMode.ManualReset) signal.Reset();
				return false;
			}
		}

		public static bool Sleep(TimeSpan timeout)
		{
			if (timeout == TimeSpan.Zero)
			{
				Thread.Sleep(0);
				return true;
			}

			// Nothing else sets this handle, so the call returns only once ProgressTime reaches
			// its virtual deadline.
			EventWaitHandleEx tempEvent = new EventWaitHandleEx(false, EventResetMode.ManualReset);
			try
			{
				return WaitForSignal(timeout, tempEvent);
			}
			finally
			{
				tempEvent.Close();
			}
		}

		public static TimeSpan ProgressTime()
		{
			TimeSpan result;

			lock (signals)
			{
				ScheduledEvent current = signals[0];

				if (current.Event == null)  // Ignore Sentinel
				{
					result = TimeSpan.Zero;
				}
				else
				{
					DateTime prev = now;
					now = current.Time;

					while (current.Time <= now)
					{
						signals.RemoveAt(0);
						try
						{
							current.Event.Set();
						}
						catch (ObjectDisposedException) { }

						current = signals[0];
					}

					result = now - prev;
				}
			}

			return result;
		}
	}
}

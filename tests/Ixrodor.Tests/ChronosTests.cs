/*
 * Checks the virtual clock: waits on EventWaitHandleEx end as timeouts when Chronos.Progress moves
 * the clock on, end early and true when the handle is Set, and return at once for a zero timeout,
 * while Progress with a duration advances without further calls and QueueUserWorkItem passes its
 * state to the callback.
 */
using System;
using System.Threading;
using Ixrodor.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	// The clock is static and shared, so its tests stay in this one class. Each wait runs on a
	// thread of its own, which drops out of the clock's workers when it ends.
	public class ChronosTests
	{
		static Thread Run(ThreadStart start)
		{
			// Returns the started thread so the caller can Join it with a real-time limit.
			var thread = new Thread(start);
			thread.Start();
			return thread;
		}

		[Fact]
		public void ProgressReleasesVirtualWaitAsTimeout()
		{
			var signal = new EventWaitHandleEx(false, EventResetMode.AutoReset);
			bool? result = null;
			var waiter = Run(() => result = signal.WaitOne(TimeSpan.FromMinutes(5)));
			var deadline = DateTime.UtcNow.AddSeconds(10);
			// Progress is called again after every 20 ms of real time until the five-minute
			// virtual wait lets its thread go; the ten-second deadline only ends the loop if it
			// never does.
			while (!waiter.Join(20) && DateTime.UtcNow < deadline)
				Chronos.Progress();
			// False means the wait timed out rather than being signaled.
			Assert.False(result);
		}

		[Fact]
		public void SetBeforeVirtualTimeoutAndZeroPoll()
		{
			var signal = new EventWaitHandleEx(false, EventResetMode.AutoReset);
			bool? result = null;
			var waiter = Run(() => result = signal.WaitOne(TimeSpan.FromMinutes(5)));
			// Set wakes the wait long before five virtual minutes, so the result is true.
			signal.Set();
			Assert.True(waiter.Join(TimeSpan.FromSeconds(10)));
			Assert.True(result);

			bool? unset = null, set = null;
			Run(() => {
				// A zero timeout, as int or TimeSpan, polls the state: false for an unset handle,
				// true for a set one.
				unset = new EventWaitHandleEx(false, EventResetMode.ManualReset).WaitOne(0);
				set = new EventWaitHandleEx(true, EventResetMode.ManualReset).WaitOne(TimeSpan.Zero);
			}).Join();
			Assert.False(unset);
			Assert.True(set);
		}

		[Fact]
		public void ProgressForDurationAdvancesOnItsOwn()
		{
			var five = new EventWaitHandleEx(false, EventResetMode.ManualReset);
			var ten = new EventWaitHandleEx(false, EventResetMode.ManualReset);
			bool? fiveResult = null;
			var fiveWaiter = Run(() => fiveResult = five.WaitOne(TimeSpan.FromMinutes(5)));
			var tenWaiter = Run(() => ten.WaitOne(TimeSpan.FromMinutes(10)));
			// Seven virtual minutes pass the five-minute wait but not the ten-minute one.
			var progress = Run(() => Chronos.Progress(TimeSpan.FromMinutes(7)));
			try
			{
				Assert.True(progress.Join(TimeSpan.FromSeconds(20)));
				Assert.True(fiveWaiter.Join(TimeSpan.FromSeconds(5)));
				Assert.False(fiveResult);
				// The timeout must not leave the waiter's own manual-reset handle signaled.
				Run(() => fiveResult = five.WaitOne(0)).Join();
				Assert.False(fiveResult);
			}
			finally
			{
				// AutoProgressing is switched off and the ten-minute waiter released, so neither
				// carries into other tests on the shared clock.
				Chronos.AutoProgressing = false;
				ten.Set();
			}
		}

		[Fact]
		public void QueueUserWorkItemRunsCallbackWithState()
		{
			using (var done = new ManualResetEvent(false))
			{
				object state = null;
				// The callback runs on another thread, so done is awaited before state is checked.
				Chronos.QueueUserWorkItem(s => { state = s; done.Set(); }, "state");
				Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
				Assert.Equal("state", state);
			}
		}
	}
}

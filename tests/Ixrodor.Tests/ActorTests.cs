/*
 * Exercises the three worker bases on threads of their own: a Consumer subclass that records
 * finished, failed and refused tasks, a Producer subclass that dispatches packets from a fixed
 * queue until it gets null, and a Maintainer subclass whose run count and returned interval drive
 * its timing. Each test starts a worker, drives it through its public calls, and checks the
 * recorded lists or counter only after WaitForExit or a spin wait shows the thread has got that
 * far.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class ActorTests
	{
		/// <summary>
		/// Upper bound for waits on worker threads, so a hung worker fails its assertion instead of
		/// blocking the run.
		/// </summary>
		static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

		class Recorder : Consumer<string>
		{
			public readonly List<string> Done = new List<string>();
			public readonly List<string> Failed = new List<string>();
			public readonly List<string> Missed = new List<string>();

			protected override void ProcessTask(string task)
			{
				// The task "bad" throws, so the test can see it routed to ProcessConsumerException
				// and kept out of Done.
				if (task == "bad") throw new InvalidOperationException(task);
				Done.Add(task);
			}

			protected override bool ProcessConsumerException(string task, Exception ex)
			{
				Failed.Add(task);
				// Returning true keeps the consumer going: the test expects "b" to run after "bad"
				// failed.
				return true;
			}

			protected override void ProcessMissedTask(string task)
			{
				// Receives tasks offered after shutdown, as "late" shows.
				Missed.Add(task);
			}
		}

		class Reader : Producer<string>
		{
			public readonly Queue<string> Source = new Queue<string>(new[] { "x", "y" });
			public readonly List<string> Dispatched = new List<string>();
			public Exception StartupError;
			public bool Refused;

			protected override bool BeginProcessing()
			{
				// A set StartupError throws from startup and Refused makes it return false;
				// WaitForEngage is expected to report either case as a non-null result.
				if (StartupError != null) throw StartupError;
				return !Refused;
			}

			protected override string RetrievePacket()
			{
				// Null ends the producer: after "x" and "y" the queue is empty and the thread
				// finishes.
				return Source.Count > 0 ? Source.Dequeue() : null;
			}

			protected override void DispatchPacket(string packet)
			{
				Dispatched.Add(packet);
			}

			protected override void RequestShutdown()
			{
			}
		}

		class Ticker : Maintainer
		{
			public int Count;

			protected override TimeSpan? Maintain()
			{
				// The first run asks for the next one in 20 ms; every later run puts it an hour
				// away, so a third run can only come from an explicit request.
				return Interlocked.Increment(ref Count) == 1 ? TimeSpan.FromMilliseconds(20) : TimeSpan.FromHours(1);
			}
		}

		[Fact]
		public void ConsumerRunsTasksInOrderAndRefusesAfterShutdown()
		{
			var consumer = new Recorder();
			consumer.Start();
			// Null from WaitForEngage means the consumer started without error.
			Assert.Null(consumer.WaitForEngage());
			Assert.True(consumer.ProcessAsync("a"));
			consumer.ProcessAsync("bad");
			consumer.ProcessAsync("b");
			consumer.ShutdownAsync();
			// The three tasks offered before ShutdownAsync still run, but one offered after it is
			// refused with false and goes to ProcessMissedTask.
			Assert.False(consumer.ProcessAsync("late"));
			Assert.True(consumer.WaitForExit(Patience));
			Assert.Equal(new[] { "a", "b" }, consumer.Done);
			Assert.Equal(new[] { "bad" }, consumer.Failed);
			Assert.Equal(new[] { "late" }, consumer.Missed);
			Assert.True(consumer.ShutdownConfirmed);
		}

		[Fact]
		public void ProducerDispatchesUntilNullPacket()
		{
			var producer = new Reader();
			producer.Start();
			Assert.True(producer.WaitForExit(Patience));
			Assert.Equal(new[] { "x", "y" }, producer.Dispatched);
			Assert.True(producer.ThreadFinished);
		}

		[Fact]
		public void WaitForEngageReturnsStartupError()
		{
			var error = new InvalidOperationException("startup");
			var producer = new Reader { StartupError = error };
			producer.Start();
			// The exception thrown in BeginProcessing comes back as the same instance, and nothing
			// is dispatched.
			Assert.Same(error, producer.WaitForEngage());
			Assert.Empty(producer.Dispatched);

			var refused = new Reader { Refused = true };
			refused.Start();
			// A refusal without an exception still gives a non-null result.
			Assert.NotNull(refused.WaitForEngage());
			Assert.Empty(refused.Dispatched);
		}

		[Fact]
		public void MaintainerRunsOnIntervalAndRequestThenShutsDown()
		{
			var maintainer = new Ticker();
			maintainer.Start();
			maintainer.RequestMaintaining();
			// The second run comes from the returned 20 ms, well before the first one-second wait.
			Assert.True(SpinWait.SpinUntil(() => maintainer.Count == 2, 700));
			maintainer.RequestMaintaining();
			Assert.True(SpinWait.SpinUntil(() => maintainer.Count == 3, Patience));
			maintainer.ShutdownAsync();
			Assert.True(maintainer.WaitForExit(Patience));
			Assert.True(maintainer.ShutdownConfirmed);
			// Exactly three runs: the one-hour interval returned from the second and third runs
			// keeps any further run from coming before shutdown.
			Assert.Equal(3, maintainer.Count);
		}
	}
}

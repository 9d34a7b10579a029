using System;

namespace Ixrodor
{
	/// <summary>
	/// The delay DataScheduler holds each comment for; Update is given each comment's lag and the
	/// retrieve interval, and returns true when it changed the delay.
	/// </summary>
	abstract class OptimalInterval
	{
		public abstract TimeSpan Current { get; }

		public abstract bool Update( TimeSpan delay, TimeSpan worstInterval );
	}
}

using System;

namespace Ixrodor
{
	public class ChannelManager
	{
		/// <summary>The retrieve interval of the channel.</summary>
		public TimeSpan Duration { get; set; }
	}
}

/*
 * Names the subsystem kinds: data manager, Channel2 and peer-to-peer network.
 */
namespace Ixrodor
{
	public enum SubsystemType
	{
		DataManager,
		Channel2,
		PeerToPeerNetwork
	}
}

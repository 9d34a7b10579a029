/*
 * Callback signatures for service and snapshot notifications and asynchronous snapshot results,
 * plus a resettable posting context interface.
 */
using System;
using System.Diagnostics.Contracts;

namespace Ixrodor
{
	public delegate void ServiceEventHandler(Service service);

	public delegate void SnapshotEventHandler<T>(SnapshotContainer<T> container, T snapshot)
		where T : Snapshot;

	public delegate void SnapshotHandler<T>(T result, Exception exception);

	public interface PostingContext
	{
		void Reset();
	}
}

using System;

namespace SocketPooling
{
	/// <summary>
	/// Marker interface used to fix up event delegates with object instance that
	/// actually raises the event.
	/// </summary>
	internal interface IProxyTarget : IxdaRen.GoodOldSockets.Internal.IProxyMarker
	{
		/// <summary>
		/// Called to fix up event delegate with proper object instance.
		/// </summary>
		void Apply(Object sender);

		object Fetch();
	}
}

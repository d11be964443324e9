using System;
using System.Net.Sockets;

namespace SocketPooling
{
	internal partial class SocketEventPool<TEventArgs>
	{
		/// <summary>
		/// Returns the slot whose stored handler equals the given one, or null when none does; null
		/// finds a free slot.
		/// </summary>
		private EventHandler<SocketAsyncEventArgs> FindHandler(EventHandler<TEventArgs> handler)
		{
			foreach (var pair in _handlers)
			{
				if (pair.Value == handler)
					return pair.Key;
			}
			return null;
		}
	}
}

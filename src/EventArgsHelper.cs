/*
 * Keeps a fixed pool of sixteen completion callbacks that can be attached to SocketAsyncEventArgs,
 * and routes each one to a typed handler. Acquire binds a free callback to an
 * EventHandler<TEventArgs> and returns that callback as an object. Release unbinds it again. When
 * a callback fires, Dispatch builds a TEventArgs from the raw args and may swap the sender for a
 * proxy whose type was registered in the static TypeRegistry map. It then invokes the bound
 * handler. A proxy is only used if Register for the sender's type ran before the completion.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

namespace SocketPooling
{
	internal class TypeRegistry
	{
		/// <summary>
		/// Maps a sender's runtime type to the proxy type used in its place. Being static on the
		/// non-generic base, one map is shared by every SocketEventPool instantiation.
		/// </summary>
		private static readonly Dictionary<Type, Type> ProxyTypes = new Dictionary<Type, Type>(50, new ReferenceTypeComparer());
		

        /// <summary>
        /// A null source type is ignored. For a type already present the first proxy type is kept,
        /// so a second Register for the same type has no effect.
        /// </summary>
        public static void Register(Type sourceType, Type proxyType)
        {
            if (sourceType == null) 
                return;
            if (!ProxyTypes.ContainsKey(sourceType))
                ProxyTypes.Add(sourceType, proxyType);
        }

        /// <summary>
        /// Returns null for an unregistered type, which Dispatch treats as passing the sender
        /// through unchanged.
        /// </summary>
        protected static Type Resolve(Type sourceType)
        {
            Type type;
            return ProxyTypes.TryGetValue(sourceType, out type) ? type : null;
        }
        /// <summary>
        /// Compares Type keys by reference identity and hashes null to 0.
        /// </summary>
        private sealed class ReferenceTypeComparer : IEqualityComparer<Type>
		{
			public bool Equals(Type first, Type second)
			{
				return (object)first == (object)second;
			}

			public int GetHashCode(Type type)
			{
				return ((object)type == null) ? 0 : type.GetHashCode();
			}
		}
	}

	internal partial class SocketEventPool<TEventArgs> : TypeRegistry where TEventArgs : EventArgs
	{
		/// <summary>
		/// Keys are the pooled callbacks. A null value marks a slot as free, and a non-null value
		/// is the typed handler that slot currently forwards to.
		/// </summary>
		private readonly Dictionary<EventHandler<SocketAsyncEventArgs>, EventHandler<TEventArgs>> _handlers = new Dictionary<EventHandler<SocketAsyncEventArgs>, EventHandler<TEventArgs>>();

		public SocketEventPool()
		{
			// All sixteen slots start free, and this set of keys is the whole pool, so it bounds
			// how many handlers can be bound at once.
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted0)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted1)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted2)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted3)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted4)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted5)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted6)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted7)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted8)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted9)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted10)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted11)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted12)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted13)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted14)] = null;
			_handlers[new EventHandler<SocketAsyncEventArgs>(OnCompleted15)] = null;
		}


		/// <summary>
		/// Looks up a free slot via FindHandler(null). When none is found it logs and returns null
		/// instead of throwing, so callers must check the result.
		/// </summary>
		public object Acquire(EventHandler<TEventArgs> handler)
		{
			EventHandler<SocketAsyncEventArgs> evt = FindHandler(null);
			if (evt == null)
            {
                Debug.LogError("Good ol' Sockets: EventHandler<SocketAsyncEventArgs> pool depleted");
				return null;
            }

			_handlers[evt] = handler;
			return evt;
		}

		/// <summary>
		/// Returns null when the handler is not found in any slot. Otherwise it frees that slot and
		/// returns its callback so the caller can detach it.
		/// </summary>
		public object Release(EventHandler<TEventArgs> handler)
		{
			var evt = FindHandler(handler);
			if (evt == null) return null;

			_handlers[evt] = null;
			return evt;
		}

		private void Dispatch(EventHandler<SocketAsyncEventArgs> slot, object sender, SocketAsyncEventArgs args)
		{
			try
			{
				// Read once, so a Release from another thread can't empty the slot before the invoke.
				var handler = _handlers[slot];
				if (handler != null)
				{
					// TEventArgs needs a public instance constructor taking the
					// SocketAsyncEventArgs. Otherwise this throws, and the exception is logged and
					// rethrown below.
					var eventArgs = Activator.CreateInstance(typeof(TEventArgs), BindingFlags.Instance | BindingFlags.Public, null, new object[]
					{
						 args
					}, null);
					Type proxyType = Resolve(sender.GetType());
					if (proxyType != null)
					{
						// The proxy is built with its parameterless constructor, public or not. If
						// it implements IProxyTarget, it receives the real sender through Apply
						// before it replaces the sender passed to the handler.
						object proxy = Activator.CreateInstance(proxyType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, null, null);
						var target = proxy as IProxyTarget;
						if (target != null) target.Apply(sender);
						sender = proxy;
					}

					handler.Invoke(sender, (TEventArgs)eventArgs);
				}
			}
			catch (Exception e)
			{
				// The exception is logged here but still propagates to whatever raised the
				// completion.
				Debug.LogException(e);
				throw;
			}
		}

		/// <summary>
		/// Passing the method group creates a new delegate on each call. Delegates with the same
		/// target and method compare equal, so it still finds the key added in the constructor.
		/// </summary>
		private void OnCompleted0(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted0, sender, args);
		}

		private void OnCompleted1(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted1, sender, args);
		}

		private void OnCompleted2(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted2, sender, args);
		}

		private void OnCompleted3(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted3, sender, args);
		}

		private void OnCompleted4(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted4, sender, args);
		}

		private void OnCompleted5(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted5, sender, args);
		}

		private void OnCompleted6(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted6, sender, args);
		}

		private void OnCompleted7(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted7, sender, args);
		}

		private void OnCompleted8(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted8, sender, args);
		}

		private void OnCompleted9(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted9, sender, args);
		}

		private void OnCompleted10(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted10, sender, args);
		}

		private void OnCompleted11(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted11, sender, args);
		}

		private void OnCompleted12(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted12, sender, args);
		}

		private void OnCompleted13(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted13, sender, args);
		}

		private void OnCompleted14(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted14, sender, args);
		}

		private void OnCompleted15(object sender, SocketAsyncEventArgs args)
		{
			Dispatch(OnCompleted15, sender, args);
		}
	}
}

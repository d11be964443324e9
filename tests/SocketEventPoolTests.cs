/*
 * xUnit tests of SocketEventPool and TypeRegistry. Most tests invoke the slot delegate that
 * Acquire returns directly, passing a sender and a new SocketAsyncEventArgs. One test drives a
 * real loopback receive instead. Each test checks which sender and event args reach the pooled
 * handler. Proxy keeps the sender it was applied to, so tests can compare the sender by reference.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace SocketPooling.Tests
{
	public class Args : EventArgs
	{
		/// <summary>
		/// Kept so tests can check that the pool built these args from the very
		/// SocketAsyncEventArgs it received.
		/// </summary>
		public readonly SocketAsyncEventArgs Source;

		public Args(SocketAsyncEventArgs source)
		{
			Source = source;
		}
	}

	// Stands in for a Release on another thread while a completion is being dispatched.
	public class ReleasingArgs : EventArgs
	{
		public static Action Releasing;

		public ReleasingArgs(SocketAsyncEventArgs source)
		{
			// Runs while the slot is dispatching, so the Release lands after the slot is entered
			// but before the handler is called.
			Releasing();
		}
	}

	internal class Proxy : IProxyTarget
	{
		private object _sender;

		public void Apply(object sender)
		{
			_sender = sender;
		}

		public object Fetch()
		{
			return _sender;
		}
	}

	public class SocketEventPoolTests
	{
		/// <summary>
		/// Each test uses its own sender types. SenderC derives from SenderB to probe exact-type
		/// matching. PlainProxy does not implement IProxyTarget.
		/// </summary>
		private class SenderA { }
		private class SenderB { }
		private class SenderC : SenderB { }
		private class SenderD { }
		private class PlainProxy { }

		// Acquires a slot on a new pool, raises a completion through it and returns the sender the handler saw.
		private static object Complete(object sender)
		{
			object seen = null;
			var slot = (EventHandler<SocketAsyncEventArgs>)new SocketEventPool<Args>().Acquire((s, e) => seen = s);
			slot(sender, new SocketAsyncEventArgs());
			return seen;
		}

		[Fact]
		public void RegisteredSenderIsReplacedByProxy()
		{
			TypeRegistry.Register(typeof(SenderA), typeof(Proxy));
			var sender = new SenderA();
			// The handler gets a Proxy whose Fetch returns the original sender.
			Assert.Same(sender, Assert.IsType<Proxy>(Complete(sender)).Fetch());
		}

		[Fact]
		public void RegistryMatchesFirstRegistrationOfExactTypeOnly()
		{
			// A null type registration must not disturb lookups for other types.
			TypeRegistry.Register(null, typeof(Proxy));
			TypeRegistry.Register(typeof(SenderB), typeof(Proxy));
			// Ignored for lookup: the first SenderB registration wins, so a Proxy is expected.
			TypeRegistry.Register(typeof(SenderB), typeof(PlainProxy));
			TypeRegistry.Register(typeof(SenderD), typeof(PlainProxy));
			Assert.IsType<Proxy>(Complete(new SenderB()));
			var subclass = new SenderC();
			// A subclass of a registered type is not matched and passes through unchanged.
			Assert.Same(subclass, Complete(subclass));
			// The proxy type need not implement IProxyTarget.
			Assert.IsType<PlainProxy>(Complete(new SenderD()));
		}

		[Fact]
		public void AcquireHandsOutSixteenSlotsEachCallingItsOwnHandler()
		{
			var pool = new SocketEventPool<Args>();
			var calls = new int[16];
			for (int i = 0; i < 16; i++)
			{
				// Copied so each lambda counts into its own element rather than the final i.
				int n = i;
				var slot = (EventHandler<SocketAsyncEventArgs>)pool.Acquire((s, e) => calls[n]++);
				slot(new object(), new SocketAsyncEventArgs());
				Assert.Equal(1, calls[n]);
			}
			// A seventeenth Acquire returns null once all sixteen slots are held.
			Assert.Null(pool.Acquire((s, e) => { }));
		}

		[Fact]
		public void ReleaseFreesTheHandlersSlot()
		{
			var pool = new SocketEventPool<Args>();
			int oldCalls = 0;
			EventHandler<Args> old = (s, e) => oldCalls++;
			var slot = pool.Acquire(old);
			Assert.Same(slot, pool.Release(old));
			// The handler is no longer held, so a second Release finds nothing.
			Assert.Null(pool.Release(old));
			bool called = false;
			// The freed slot is reused and now reaches only the new handler.
			Assert.Same(slot, pool.Acquire((s, e) => called = true));
			((EventHandler<SocketAsyncEventArgs>)slot)(new object(), new SocketAsyncEventArgs());
			Assert.True(called);
			Assert.Equal(0, oldCalls);

			// A completion already under way when its slot is released still reaches its handler.
			var racing = new SocketEventPool<ReleasingArgs>();
			bool reached = false;
			EventHandler<ReleasingArgs> handler = (s, e) => reached = true;
			var racingSlot = (EventHandler<SocketAsyncEventArgs>)racing.Acquire(handler);
			ReleasingArgs.Releasing = () => racing.Release(handler);
			racingSlot(new object(), new SocketAsyncEventArgs());
			Assert.True(reached);
		}

		[Fact]
		public async Task PendingReceiveCompletesThroughSlotWithProxySender()
		{
			TypeRegistry.Register(typeof(Socket), typeof(Proxy));
			var done = new TaskCompletionSource<(object, Args)>();
			var pool = new SocketEventPool<Args>();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client.Connect(listener.LocalEndpoint);
			using var server = listener.AcceptSocket();
			listener.Stop();
			var args = new SocketAsyncEventArgs();
			args.SetBuffer(new byte[8], 0, 8);
			args.Completed += (EventHandler<SocketAsyncEventArgs>)pool.Acquire((s, e) => done.SetResult((s, e)));
			// True means the receive is pending, so the result must come through Completed.
			Assert.True(server.ReceiveAsync(args));
			client.Send(new byte[] { 1, 2, 3 });
			// The timeout turns a missed completion into a failure instead of a hang.
			var (sender, e) = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
			Assert.Same(server, Assert.IsType<Proxy>(sender).Fetch());
			Assert.Same(args, e.Source);
			Assert.Equal(3, e.Source.BytesTransferred);
		}

		[Fact]
		public void CompletionThrowsWhenEventArgsLackTheConstructor()
		{
			var slot = (EventHandler<SocketAsyncEventArgs>)new SocketEventPool<EventArgs>().Acquire((s, e) => { });
			// EventArgs lacks a constructor taking SocketAsyncEventArgs; the failure surfaces at
			// completion, not at Acquire.
			Assert.Throws<MissingMethodException>(() => slot(new object(), new SocketAsyncEventArgs()));
		}
	}
}

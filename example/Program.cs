/*
 * Prints each command-line argument as it arrives across a loopback TCP connection, with the
 * receive completing through a pooled handler slot. Registering SocketProxy for Socket makes the
 * handler's sender arrive wrapped, and the slot turns each SocketAsyncEventArgs into a
 * ReceivedEventArgs. An AutoResetEvent keeps one receive in flight: each loop step posts
 * ReceiveAsync, sends the text, then waits for the handler's signal.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketPooling;

namespace Example
{
	internal class ReceivedEventArgs : EventArgs
	{
		public readonly string Text;

		public ReceivedEventArgs(SocketAsyncEventArgs args)
		{
			// Decodes only the bytes this receive filled, from Offset; sending "hi" gives
			// BytesTransferred 2.
			Text = Encoding.UTF8.GetString(args.Buffer, args.Offset, args.BytesTransferred);
		}
	}

	internal class SocketProxy : IProxyTarget
	{
		private Socket _socket;

		public void Apply(object sender)
		{
			_socket = (Socket)sender;
		}

		public object Fetch()
		{
			return _socket;
		}
	}

	internal static class Program
	{
		private static void Main(string[] args)
		{
			// Without this, the sender would stay a raw Socket and the handler's cast to
			// IProxyTarget would fail.
			TypeRegistry.Register(typeof(Socket), typeof(SocketProxy));
			var pool = new SocketEventPool<ReceivedEventArgs>();
			var received = new AutoResetEvent(false);
			EventHandler<ReceivedEventArgs> handler = (sender, e) =>
			{
				var socket = (Socket)((IProxyTarget)sender).Fetch();
				Console.WriteLine("{0} from {1}: {2}", sender.GetType().Name, socket.RemoteEndPoint, e.Text);
				received.Set();
			};

			// Port 0 lets the system pick a free port, which LocalEndpoint then reports.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (var sending = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				sending.Connect(listener.LocalEndpoint);
				using (var receiving = listener.AcceptSocket())
				{
					listener.Stop();
					var receive = new SocketAsyncEventArgs();
					receive.SetBuffer(new byte[1024], 0, 1024);
					receive.Completed += (EventHandler<SocketAsyncEventArgs>)pool.Acquire(handler);
					foreach (var text in args)
					{
						receiving.ReceiveAsync(receive);
						sending.Send(Encoding.UTF8.GetBytes(text));
						// Waiting here keeps the shared SocketAsyncEventArgs from being reposted
						// while its receive is pending.
						received.WaitOne();
					}
					// Release hands back the same delegate Acquire returned, so this removes it
					// and frees the slot.
					receive.Completed -= (EventHandler<SocketAsyncEventArgs>)pool.Release(handler);
				}
			}
		}
	}
}

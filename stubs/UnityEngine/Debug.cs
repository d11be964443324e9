// Stand-in for the Unity engine's Debug class, which does not run here: just the members that
// SocketPooling calls, writing to standard error. In Unity the engine's own assembly takes its place.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}

		public static void LogException(Exception exception)
		{
			Console.Error.WriteLine(exception);
		}
	}
}

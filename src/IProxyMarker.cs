/*
 * An empty internal interface that gives its implementers no members.
 */
namespace IxdaRen.GoodOldSockets.Internal
{
	internal interface IProxyMarker
	{
	}
}

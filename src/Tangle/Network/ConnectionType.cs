namespace Tangle.Network
{
	/// <summary>
	/// The direction of a connection: incoming is a client connected to me, outgoing a server I
	/// connected to.
	/// </summary>
	public enum ConnectionType
	{
		incoming,
		outgoing
	}
}

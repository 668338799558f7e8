using System.Net;

namespace Tangle.Network
{
	/// <summary>
	/// The key of a connection: a remote end point and a direction.
	/// </summary>
	public class UdpConnectionAddress
	{
		internal IPEndPoint endPoint;
		internal ConnectionType type;

		public UdpConnectionAddress(IPAddress address, int port, ConnectionType type)
		{
			endPoint = new IPEndPoint(address, port);
			this.type = type;
		}

		public override bool Equals(object obj)
		{
			UdpConnectionAddress other = obj as UdpConnectionAddress;
			return other != null && endPoint.Equals(other.endPoint) && type == other.type;
		}

		public override int GetHashCode()
		{
			return endPoint.GetHashCode() ^ (int)type;
		}

		public override string ToString()
		{
			return endPoint.ToString();
		}
	}
}

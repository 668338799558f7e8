using System;
using System.Collections.Generic;
using System.Net;

namespace Tangle.Network
{
	/// <summary>
	/// One connection of a node: to a server it connected to, or from a client connected to it.
	/// </summary>
	public class Connection
	{
		internal UDPNetworkNode node;
		internal UdpConnectionAddress address;
		/// <summary>
		/// False while an outgoing connection waits for the server to accept it.
		/// </summary>
		internal bool connected;
		/// <summary>
		/// Resends since the far side last answered.
		/// </summary>
		internal int tries;
		internal int lastSent;
		internal int lastReceived;
		/// <summary>
		/// Data datagrams sent and not yet acknowledged, in order.
		/// </summary>
		private List<byte[]> unacknowledged = new List<byte[]>();

		internal Connection(UDPNetworkNode node, UdpConnectionAddress address, bool connected)
		{
			this.node = node;
			this.address = address;
			this.connected = connected;
		}

		public EndPoint RemoteAddress
		{
			get { return address.endPoint; }
		}

		/// <summary>
		/// Sends data reliably: it is sent again until the far side acknowledges it, and is
		/// delivered there once and in order.
		/// </summary>
		public void SendCriticalData(byte[] data)
		{
			lock (node)
			{
				unacknowledged.Add(node.Send(address, UDPNetworkNode.Data, ++lastSent, data));
			}
		}

		/// <summary>
		/// Drops the datagrams that the far side has acknowledged, up to and including sequence.
		/// </summary>
		internal void Acknowledge(int sequence)
		{
			while (unacknowledged.Count > 0 && BitConverter.ToInt32(unacknowledged[0], 2) <= sequence)
			{
				unacknowledged.RemoveAt(0);
				tries = 0;
			}
		}

		/// <summary>
		/// Sends again what is unanswered, and returns false when nothing is.
		/// </summary>
		internal bool Resend()
		{
			if (!connected)
				node.Send(address, UDPNetworkNode.Request, 0, null);
			foreach (byte[] datagram in unacknowledged)
				node.Send(address.endPoint, datagram);
			return !connected || unacknowledged.Count > 0;
		}
	}
}

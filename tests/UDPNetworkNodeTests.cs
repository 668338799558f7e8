/*
 * Checks the node's delivery and retry rules against a bare UdpClient that writes and reads the
 * six-byte header by hand. Each test gets a fresh node on port 15251 and a peer on a free loopback
 * port. Events the node raises are recorded as strings in one list, which is locked because they
 * arrive on the node's receive and retry threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tangle.Network;
using Xunit;

namespace TestNetworkNode.Tests
{
	/// <summary>
	/// The node's rules, against a peer that speaks its datagrams by hand: a kind byte, the
	/// sender's ConnectionType byte, a sequence number and the data.
	/// </summary>
	public class UDPNetworkNodeTests : IDisposable
	{
		private UDPNetworkNode node = new UDPNetworkNode();
		private UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private IPEndPoint nodeAddress = new IPEndPoint(IPAddress.Loopback, 15251);
		private List<string> events = new List<string>();

		public UDPNetworkNodeTests()
		{
			// Without a context the node raises its events on its own threads, in order.
			SynchronizationContext.SetSynchronizationContext(null);
			node.DataReceived += new UDPNetworkNode.DataReceivedEventHandler(node_DataReceived);
			node.InternalMessage += new UDPNetworkNode.StandardUdpEventHandler(node_Message);
			node.ServerDisconnected += new UDPNetworkNode.StandardUdpEventHandler(node_Message);
			node.StartServer(nodeAddress.Port, 20);
			// If no reply comes, Receive throws after five seconds instead of hanging.
			peer.Client.ReceiveTimeout = 5000;
		}

		public void Dispose()
		{
			node.StopServer();
			peer.Close();
		}

		[Fact]
		public void DataIsDeliveredOnceAndInOrder()
		{
			// A Request marked outgoing is taken as a new client and is answered with Accept,
			// which is kind 1.
			Send(0, ConnectionType.outgoing, 0, "");
			Assert.Equal(1, Receive()[0]);
			// Sequence 2 arrives first, but with lastReceived at 0 only 1 is next, so it is
			// dropped and acked with 0. Then a is delivered and acked with 1. The repeated a only
			// acks 1 again. Finally b is delivered and acked with 2.
			Send(3, ConnectionType.outgoing, 2, "b");
			Send(3, ConnectionType.outgoing, 1, "a");
			Send(3, ConnectionType.outgoing, 1, "a");
			Send(3, ConnectionType.outgoing, 2, "b");
			int[] acks = new int[4];
			for (int i = 0; i < acks.Length; i++)
				acks[i] = BitConverter.ToInt32(Receive(), 2);
			Assert.Equal(new int[] {0, 1, 1, 2}, acks);
			Assert.Equal(new string[] {"a", "b"}, events.ToArray());
		}

		[Fact]
		public void UnansweredPeerIsGivenUp()
		{
			int port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
			UdpConnectionAddress address = new UdpConnectionAddress(IPAddress.Loopback, port, ConnectionType.outgoing);
			node.Connect("127.0.0.1", port);
			// With no reply, each retry tick resends the Request and counts one try. After ten
			// tries the connection is removed and this message is raised.
			WaitFor("No answer from 127.0.0.1:" + port + ".");
			// Connecting again works because giving up removed the key. localhost must resolve to
			// the IPv4 loopback so that the key equals address.
			node.Connect("localhost", port);
			Receive();
			// An Accept marked incoming lands on the node's outgoing connection and marks it
			// connected.
			Send(1, ConnectionType.incoming, 0, "");
			DateTime end = DateTime.Now.AddSeconds(5);
			while (node.GetConnection(address) == null && DateTime.Now < end)
				Thread.Sleep(10);
			// The peer never acks, so the tries count up again and the connection is dropped as
			// timed out through ServerDisconnected.
			node.GetConnection(address).SendCriticalData(Encoding.ASCII.GetBytes("unacknowledged"));
			WaitFor("Server 127.0.0.1:" + port + " timed out.");
			Assert.Null(node.GetConnection(address));
		}

		private void Send(byte kind, ConnectionType type, int sequence, string data)
		{
			byte[] datagram = new byte[6 + data.Length];
			datagram[0] = kind;
			datagram[1] = (byte)type;
			BitConverter.GetBytes(sequence).CopyTo(datagram, 2);
			Encoding.ASCII.GetBytes(data).CopyTo(datagram, 6);
			peer.Send(datagram, datagram.Length, nodeAddress);
		}

		private byte[] Receive()
		{
			IPEndPoint from = null;
			return peer.Receive(ref from);
		}

		private void WaitFor(string message)
		{
			DateTime end = DateTime.Now.AddSeconds(5);
			while (!Contains(message) && DateTime.Now < end)
				Thread.Sleep(10);
			Assert.True(Contains(message), message);
		}

		private bool Contains(string message)
		{
			lock (events)
			{
				return events.Contains(message);
			}
		}

		private void node_DataReceived(Connection connection, byte[] data)
		{
			lock (events)
			{
				events.Add(Encoding.ASCII.GetString(data));
			}
		}

		private void node_Message(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			lock (events)
			{
				events.Add(e.Message);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tangle.Network
{
	/// <summary>
	/// A network node on one UDP socket, bound to its listening port, that carries both the
	/// connections of clients to it and its own connections to servers. Each datagram starts
	/// with its kind, the sender's ConnectionType and a sequence number.
	/// </summary>
	public class UDPNetworkNode
	{
		public delegate void StandardUdpEventHandler(object sender, UdpEventArgs e);
		public delegate void DataReceivedEventHandler(Connection connection, byte[] data);

		/// <summary>
		/// The status line of an event, and its connection, or null where there is none.
		/// </summary>
		public class UdpEventArgs : EventArgs
		{
			public Connection connection;
			private string message;

			public UdpEventArgs(string message, Connection connection)
			{
				this.message = message;
				this.connection = connection;
			}

			public string Message
			{
				get { return message; }
			}
		}

		public event StandardUdpEventHandler ServerStarting;
		public event StandardUdpEventHandler ServerStarted;
		public event StandardUdpEventHandler ServerStopping;
		public event StandardUdpEventHandler ServerStopped;
		public event StandardUdpEventHandler InternalMessage;
		public event StandardUdpEventHandler ClientConnected;
		public event StandardUdpEventHandler ClientDisconnected;
		public event StandardUdpEventHandler ServerConnected;
		public event StandardUdpEventHandler ServerDisconnected;
		public event DataReceivedEventHandler DataReceived;

		internal const byte Request = 0;
		internal const byte Accept = 1;
		internal const byte Refuse = 2;
		internal const byte Data = 3;
		internal const byte Ack = 4;
		internal const byte Leave = 5;
		private const int Header = 6;
		private const int RetryInterval = 200;
		private const int MaxTries = 10;

		private Dictionary<UdpConnectionAddress, Connection> connections = new Dictionary<UdpConnectionAddress, Connection>();
		private Socket socket;
		private Thread receiver;
		private Thread retrier;
		private volatile bool running;
		private int maxClients;
		private SynchronizationContext context;

		/// <summary>
		/// Binds the port on all addresses and starts receiving; a port that can't be bound
		/// leaves the node stopped.
		/// </summary>
		public void StartServer(int port, int maxClients)
		{
			Raise(ServerStarting, "Starting server on port " + port + ".", null, false);
			Socket bound = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				// Mono allows address reuse by default, which would let two nodes share a port.
				bound.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
				bound.Bind(new IPEndPoint(IPAddress.Any, port));
			}
			catch (Exception ex)
			{
				bound.Close();
				Raise(InternalMessage, "Could not start the server on port " + port + ": " + ex.Message, null, false);
				return;
			}
			socket = bound;
			this.maxClients = maxClients;
			context = SynchronizationContext.Current;
			running = true;
			receiver = new Thread(new ThreadStart(ReceiveLoop));
			receiver.IsBackground = true;
			receiver.Start();
			retrier = new Thread(new ThreadStart(RetryLoop));
			retrier.IsBackground = true;
			retrier.Start();
			Raise(ServerStarted, "Server started on port " + port + ".", null, false);
		}

		/// <summary>
		/// Tells each peer that this node leaves, drops its connections, closes the socket and
		/// ends its threads.
		/// </summary>
		public void StopServer()
		{
			Raise(ServerStopping, "Stopping server.", null, false);
			running = false;
			if (retrier != null)
				retrier.Join();
			List<Connection> dropped;
			lock (this)
			{
				dropped = new List<Connection>(connections.Values);
				connections.Clear();
				foreach (Connection connection in dropped)
					if (connection.connected)
						Send(connection.address, Leave, 0, null);
			}
			if (socket != null)
				socket.Close();
			if (receiver != null)
				receiver.Join();
			socket = null;
			receiver = null;
			retrier = null;
			foreach (Connection connection in dropped)
				if (connection.connected)
					Disconnected(connection, "disconnected", false);
			Raise(ServerStopped, "Server stopped.", null, false);
		}

		/// <summary>
		/// Asks the node at ip (an address or a host name) and port to accept this one as its
		/// client; the retry thread asks again while it is unanswered.
		/// </summary>
		public void Connect(string ip, int port)
		{
			try
			{
				IPAddress address = null;
				foreach (IPAddress candidate in Dns.GetHostAddresses(ip))
					if (candidate.AddressFamily == AddressFamily.InterNetwork)
						address = candidate;
				UdpConnectionAddress key = new UdpConnectionAddress(address, port, ConnectionType.outgoing);
				lock (this)
				{
					if (socket == null)
						Raise(InternalMessage, "The server is not started.", null, false);
					else if (connections.ContainsKey(key))
						Raise(InternalMessage, "Already connected to " + key + ".", null, false);
					else
					{
						Connection connection = new Connection(this, key, false);
						connections[key] = connection;
						Raise(InternalMessage, "Connecting to " + key + ".", null, false);
						connection.Resend();
					}
				}
			}
			catch (Exception ex)
			{
				Raise(InternalMessage, "Could not connect to " + ip + ":" + port + ": " + ex.Message, null, false);
			}
		}

		/// <summary>
		/// The live connection with that end point and direction, or null.
		/// </summary>
		public Connection GetConnection(UdpConnectionAddress address)
		{
			lock (this)
			{
				Connection connection;
				if (connections.TryGetValue(address, out connection) && connection.connected)
					return connection;
				return null;
			}
		}

		/// <summary>
		/// Builds a datagram of that kind from this end of the connection and sends it.
		/// </summary>
		internal byte[] Send(UdpConnectionAddress address, byte kind, int sequence, byte[] data)
		{
			byte[] datagram = new byte[Header + (data == null ? 0 : data.Length)];
			datagram[0] = kind;
			datagram[1] = (byte)address.type;
			BitConverter.GetBytes(sequence).CopyTo(datagram, 2);
			if (data != null)
				data.CopyTo(datagram, Header);
			Send(address.endPoint, datagram);
			return datagram;
		}

		internal void Send(EndPoint to, byte[] datagram)
		{
			try
			{
				socket.SendTo(datagram, to);
			}
			catch (SocketException)
			{
			}
		}

		private void ReceiveLoop()
		{
			byte[] buffer = new byte[65536];
			while (running)
			{
				try
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					int length = socket.ReceiveFrom(buffer, ref from);
					if (length < Header)
						continue;
					// Once StopServer has dropped the connections, nothing received adds one.
					lock (this)
					{
						if (running)
							Receive(buffer, length, (IPEndPoint)from);
					}
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}

		/// <summary>
		/// Handles one datagram, on the connection of the opposite direction to the sender's.
		/// </summary>
		private void Receive(byte[] buffer, int length, IPEndPoint from)
		{
			ConnectionType type = (ConnectionType)buffer[1] == ConnectionType.incoming ?
				ConnectionType.outgoing : ConnectionType.incoming;
			UdpConnectionAddress address = new UdpConnectionAddress(from.Address, from.Port, type);
			int sequence = BitConverter.ToInt32(buffer, 2);
			Connection connection;
			connections.TryGetValue(address, out connection);
			if (buffer[0] == Request)
			{
				if (connection == null)
				{
					int clients = 0;
					foreach (UdpConnectionAddress key in connections.Keys)
						if (key.type == ConnectionType.incoming)
							clients++;
					if (clients >= maxClients)
					{
						Send(address, Refuse, 0, null);
						return;
					}
					connection = new Connection(this, address, true);
					connections[address] = connection;
					Raise(ClientConnected, "Client " + address + " connected.", connection, true);
				}
				Send(address, Accept, 0, null);
			}
			else if (connection == null)
				return;
			else if (buffer[0] == Accept && !connection.connected)
			{
				connection.connected = true;
				connection.tries = 0;
				Raise(ServerConnected, "Connected to server " + address + ".", connection, true);
			}
			else if (buffer[0] == Refuse && !connection.connected)
			{
				connections.Remove(address);
				Raise(InternalMessage, "Server " + address + " refused the connection.", null, true);
			}
			else if (buffer[0] == Data && connection.connected)
			{
				if (sequence == connection.lastReceived + 1)
				{
					connection.lastReceived = sequence;
					byte[] data = new byte[length - Header];
					Array.Copy(buffer, Header, data, 0, data.Length);
					Raise(DataReceived, new object[] {connection, data}, true);
				}
				Send(address, Ack, connection.lastReceived, null);
			}
			else if (buffer[0] == Ack)
				connection.Acknowledge(sequence);
			else if (buffer[0] == Leave)
			{
				connections.Remove(address);
				Disconnected(connection, "disconnected", true);
			}
		}

		/// <summary>
		/// Sends again, every RetryInterval, what each connection has unanswered, and drops a
		/// connection after MaxTries of them.
		/// </summary>
		private void RetryLoop()
		{
			while (running)
			{
				Thread.Sleep(RetryInterval);
				lock (this)
				{
					foreach (Connection connection in new List<Connection>(connections.Values))
					{
						if (connection.tries < MaxTries)
						{
							if (connection.Resend())
								connection.tries++;
							continue;
						}
						connections.Remove(connection.address);
						if (connection.connected)
							Disconnected(connection, "timed out", true);
						else
							Raise(InternalMessage, "No answer from " + connection.address + ".", null, true);
					}
				}
			}
		}

		private void Disconnected(Connection connection, string how, bool post)
		{
			if (connection.address.type == ConnectionType.incoming)
				Raise(ClientDisconnected, "Client " + connection.address + " " + how + ".", connection, post);
			else
				Raise(ServerDisconnected, "Server " + connection.address + " " + how + ".", connection, post);
		}

		private void Raise(StandardUdpEventHandler handler, string message, Connection connection, bool post)
		{
			Raise(handler, new object[] {this, new UdpEventArgs(message, connection)}, post);
		}

		/// <summary>
		/// Raises an event on this thread, or posts it to the SynchronizationContext that
		/// StartServer found, where there was one.
		/// </summary>
		private void Raise(Delegate handler, object[] args, bool post)
		{
			if (handler == null)
				return;
			if (post && context != null)
				context.Post(new SendOrPostCallback(Invoke), new object[] {handler, args});
			else
				handler.DynamicInvoke(args);
		}

		private static void Invoke(object state)
		{
			object[] call = (object[])state;
			((Delegate)call[0]).DynamicInvoke((object[])call[1]);
		}
	}
}

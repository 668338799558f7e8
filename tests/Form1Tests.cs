/*
 * Drives Form1 windows as a user would, calling their private handlers by reflection, and checks
 * what their lists and chat box show as real nodes talk to each other over loopback. Each window
 * is opened through Open, which records it so Dispose closes it. Each wait is a Pump loop that
 * gives up after five seconds. Each test uses its own port range, so windows from different tests
 * never share a port.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TestNetworkNode.Tests
{
	/// <summary>
	/// The jobs of the window, run through Form1 as Main builds it: its private controls and
	/// handlers are reached by reflection, and events are pumped with Application.DoEvents.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		private List<Form1> forms = new List<Form1>();

		public void Dispose()
		{
			foreach (Form1 form in forms)
				form.Close();
		}

		[Fact]
		public void StartAndStopServer()
		{
			Form1 first = Open(15201, "20");
			Assert.True(Control<ListBox>(first, "listStatusMessages").Items.Contains("Server started on port 15201."));
			Assert.False(Control<Button>(first, "buttonStartServer").Enabled);
			// The second window binds the same port, and the node turns ReuseAddress off, so the
			// bind fails and no started line appears.
			Form1 second = Open(15201, "20");
			Assert.False(Control<ListBox>(second, "listStatusMessages").Items.Contains("Server started on port 15201."));
			Call(second, "buttonStopServer_Click", EventArgs.Empty);
			Assert.True(Control<Button>(second, "buttonStartServer").Enabled);
			// The test relies on closing the first window releasing port 15201, so that the second
			// window can then start on it.
			first.Close();
			Call(second, "buttonStartServer_Click", EventArgs.Empty);
			Assert.True(Control<ListBox>(second, "listStatusMessages").Items.Contains("Server started on port 15201."));
		}

		[Fact]
		public void ConnectFillsBothLists()
		{
			Form1 server;
			Form1 client = OpenConnected(15211, out server);
			Assert.Equal("127.0.0.1:15212", Control<ListBox>(client, "listServers").Items[0]);
			Assert.Equal("127.0.0.1:15211", Control<ListBox>(server, "listClients").Items[0]);
			// A window that connects to itself stands in both of its own lists.
			Connect(server, 15212);
			// The node keys its connections by end point and direction, so its outgoing entry and
			// its incoming entry for 15212 do not clash. The window then has one server and two
			// clients.
			WaitForItems(server, "listServers", 1);
			WaitForItems(server, "listClients", 2);
		}

		[Fact]
		public void ChatReachesTheOtherWindow()
		{
			Form1 server;
			Form1 client = OpenConnected(15221, out server);
			// Rows are selected first so that the Selected handlers have a target.
			Control<ListBox>(client, "listServers").SelectedIndex = 0;
			Control<ListBox>(server, "listClients").SelectedIndex = 0;
			Chat(client, "buttonEveryone_Click", EventArgs.Empty, server);
			Chat(client, "textMessage_KeyPress", new KeyPressEventArgs('\r'), server);
			Chat(client, "buttonAllServers_Click", EventArgs.Empty, server);
			Chat(client, "buttonSelectedServer_Click", EventArgs.Empty, server);
			Chat(server, "buttonAllClients_Click", EventArgs.Empty, client);
			Chat(server, "buttonSelectedClient_Click", EventArgs.Empty, client);
		}

		[Fact]
		public void StopEmptiesTheOtherWindowsList()
		{
			Form1 server;
			Form1 client = OpenConnected(15231, out server);
			Control<ListBox>(client, "listServers").SelectedIndex = 0;
			Control<ListBox>(server, "listClients").SelectedIndex = 0;
			Call(client, "buttonStopServer_Click", EventArgs.Empty);
			// This is checked without waiting. StopServer raises its disconnect events directly
			// rather than posting them, so the client's list is already empty here. The server
			// learns of it only from the Leave datagram, so its list has to be waited for.
			Assert.Empty(Control<ListBox>(client, "listServers").Items);
			WaitForItems(server, "listClients", 0);
			// The Selected buttons send nothing once the selected row has gone.
			Call(client, "buttonSelectedServer_Click", EventArgs.Empty);
			Call(server, "buttonSelectedClient_Click", EventArgs.Empty);
		}

		[Fact]
		public void MaximumClientsRefusesAFurtherClient()
		{
			// This server allows one client, so the second Connect is answered with Refuse.
			Form1 server = Open(15241, "1");
			Form1 first = Open(15242, "20");
			Form1 second = Open(15243, "20");
			Connect(first, 15241);
			WaitForItems(server, "listClients", 1);
			Connect(second, 15241);
			ListBox status = Control<ListBox>(second, "listStatusMessages");
			// The count is read after Connect has already added its Connecting line synchronously,
			// so the one further line is the server's answer.
			WaitForItems(second, "listStatusMessages", status.Items.Count + 1);
			Assert.Equal("Server 127.0.0.1:15241 refused the connection.", status.Items[status.Items.Count - 1]);
			Assert.Single(Control<ListBox>(server, "listClients").Items);
			// A place frees when the first client leaves.
			first.Close();
			// This relies on closing the window making its node send Leave, which removes the
			// client and frees its place.
			WaitForItems(server, "listClients", 0);
			Connect(second, 15241);
			WaitForItems(second, "listServers", 1);
		}

		private Form1 Open(int port, string maxclients)
		{
			Form1 form = new Form1();
			form.Show();
			forms.Add(form);
			// The text boxes are filled before the start handler runs, since it is expected to
			// read them.
			Control<TextBox>(form, "textPort").Text = port.ToString();
			Control<TextBox>(form, "textMaxClients").Text = maxclients;
			Call(form, "buttonStartServer_Click", EventArgs.Empty);
			return form;
		}

		/// <summary>
		/// Opens a window on port, connected to a window on the next port.
		/// </summary>
		private Form1 OpenConnected(int port, out Form1 server)
		{
			Form1 client = Open(port, "20");
			server = Open(port + 1, "20");
			Connect(client, port + 1);
			WaitForItems(client, "listServers", 1);
			WaitForItems(server, "listClients", 1);
			return client;
		}

		private static void Connect(Form1 form, int port)
		{
			Control<TextBox>(form, "textConnectTo").Text = "127.0.0.1:" + port;
			Call(form, "buttonConnect_Click", EventArgs.Empty);
		}

		/// <summary>
		/// Sends a message named after the handler that sends it, and waits for it in the other
		/// window's chat box.
		/// </summary>
		private static void Chat(Form1 from, string handler, EventArgs e, Form1 to)
		{
			Control<TextBox>(from, "textMessage").Text = "via " + handler;
			Call(from, handler, e);
			RichTextBox chat = Control<RichTextBox>(to, "richtextChatMessages");
			DateTime end = DateTime.Now.AddSeconds(5);
			while (!chat.Text.Contains("via " + handler) && DateTime.Now < end)
				Pump();
			// The closing bracket before the text and the newline after it match the message as a
			// whole chat line.
			Assert.Contains("] via " + handler + "\n", chat.Text);
		}

		private static void WaitForItems(Form1 form, string name, int count)
		{
			ListBox list = Control<ListBox>(form, name);
			DateTime end = DateTime.Now.AddSeconds(5);
			// Pumping lets the node's events, which are posted to the window's
			// SynchronizationContext, reach the lists. The loop ends at the wanted count or after
			// five seconds, and then the assert reports any miss.
			while (list.Items.Count != count && DateTime.Now < end)
				Pump();
			Assert.Equal(count, list.Items.Count);
		}

		private static void Pump()
		{
			// This runs the callbacks that the node's threads have queued. The sleep keeps the
			// poll from spinning.
			Application.DoEvents();
			Thread.Sleep(10);
		}

		private static T Control<T>(Form1 form, string name)
		{
			// Reads a private instance field of Form1 by name. A wrong name makes GetField return
			// null, and the call then fails with a NullReferenceException.
			return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private static void Call(Form1 form, string handler, EventArgs e)
		{
			// The tests always pass a null sender to the handlers.
			typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] {null, e});
		}
	}
}

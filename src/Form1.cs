/*
 * A Windows Forms test program for UDPNetworkNode that starts a listening node on a chosen port
 * with a client limit, connects out to other nodes, and sends typed text as chat to connected
 * peers. Node events drive the form: connection events add or remove "address:port" strings in two
 * list boxes, lifecycle and internal events go to the status list, and received bytes go to the
 * chat box. Those list strings are the form's only record of peers, and SendMessage parses them
 * back to ask the node for the live connection. Connecting and sending stay unavailable until
 * Start succeeds, because the controls panel starts disabled.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using Tangle.Network;
namespace TestNetworkNode
{
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// The single node every handler and button works on, created with the form and shared by
		/// all of them.
		/// </summary>
		private UDPNetworkNode server = new UDPNetworkNode();
		// The chat fonts are made once, not once for each message.
		private Font nameFont = new Font("FixedSys", 10, FontStyle.Bold);
		private Font messageFont = new Font("FixedSys", 10);
		
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox listClients;
		private System.Windows.Forms.ListBox listServers;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox textMaxClients;
		private System.Windows.Forms.TextBox textPort;
		private System.Windows.Forms.Button buttonStartServer;
		private System.Windows.Forms.Button buttonStopServer;
		private System.Windows.Forms.TextBox textMessage;
		private System.Windows.Forms.Button buttonEveryone;
		private System.Windows.Forms.Button buttonAllServers;
		private System.Windows.Forms.Button buttonSelectedServer;
		private System.Windows.Forms.Button buttonAllClients;
		private System.Windows.Forms.Button buttonSelectedClient;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox textConnectTo;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Button buttonConnect;
		private System.Windows.Forms.Panel panelControls;
		private System.Windows.Forms.Panel panelSettings;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.ListBox listStatusMessages;
		private System.Windows.Forms.RichTextBox richtextChatMessages;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Every handler is attached before any button can start the node, so the Starting and
		/// Started events of the first start already reach the status list.
		/// </summary>
		public Form1()
		{
			InitializeComponent();
			server.ServerStarting  += new UDPNetworkNode.StandardUdpEventHandler(server_ServerStarting);
			server.ServerStarted   += new UDPNetworkNode.StandardUdpEventHandler(server_ServerStarted);
			server.ServerStopping  += new UDPNetworkNode.StandardUdpEventHandler(server_ServerStopping);
			server.ServerStopped   += new UDPNetworkNode.StandardUdpEventHandler(server_ServerStopped);
			server.InternalMessage += new UDPNetworkNode.StandardUdpEventHandler(server_InternalMessage);
			server.ClientConnected += new UDPNetworkNode.StandardUdpEventHandler(server_ClientConnected);
			server.ClientDisconnected+= new UDPNetworkNode.StandardUdpEventHandler(server_ClientDisconnected);
			server.ServerConnected += new UDPNetworkNode.StandardUdpEventHandler(server_ServerConnected);
			server.ServerDisconnected+= new UDPNetworkNode.StandardUdpEventHandler(server_ServerDisconnected);
			server.DataReceived    += new UDPNetworkNode.DataReceivedEventHandler(server_DataReceived);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.listClients = new System.Windows.Forms.ListBox();
			this.listServers = new System.Windows.Forms.ListBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.textMaxClients = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.textPort = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.listStatusMessages = new System.Windows.Forms.ListBox();
			this.label6 = new System.Windows.Forms.Label();
			this.buttonStartServer = new System.Windows.Forms.Button();
			this.buttonStopServer = new System.Windows.Forms.Button();
			this.textMessage = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.buttonEveryone = new System.Windows.Forms.Button();
			this.buttonAllServers = new System.Windows.Forms.Button();
			this.buttonSelectedServer = new System.Windows.Forms.Button();
			this.buttonAllClients = new System.Windows.Forms.Button();
			this.buttonSelectedClient = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.textConnectTo = new System.Windows.Forms.TextBox();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.buttonConnect = new System.Windows.Forms.Button();
			this.panelControls = new System.Windows.Forms.Panel();
			this.panelSettings = new System.Windows.Forms.Panel();
			this.label9 = new System.Windows.Forms.Label();
			this.richtextChatMessages = new System.Windows.Forms.RichTextBox();
			this.panelControls.SuspendLayout();
			this.panelSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Servers I\'m Connected To:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// listClients
			// 
			this.listClients.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left));
			this.listClients.IntegralHeight = false;
			this.listClients.Location = new System.Drawing.Point(240, 48);
			this.listClients.Name = "listClients";
			this.listClients.Size = new System.Drawing.Size(216, 296);
			this.listClients.TabIndex = 1;
			// 
			// listServers
			// 
			this.listServers.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left));
			this.listServers.IntegralHeight = false;
			this.listServers.Location = new System.Drawing.Point(16, 48);
			this.listServers.Name = "listServers";
			this.listServers.Size = new System.Drawing.Size(216, 296);
			this.listServers.TabIndex = 1;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(240, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(144, 23);
			this.label2.TabIndex = 0;
			this.label2.Text = "Clients Connected to Me:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(128, 0);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(96, 23);
			this.label3.TabIndex = 0;
			this.label3.Text = "Maximum Clients:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textMaxClients
			// 
			this.textMaxClients.Location = new System.Drawing.Point(224, 0);
			this.textMaxClients.Name = "textMaxClients";
			this.textMaxClients.Size = new System.Drawing.Size(40, 20);
			this.textMaxClients.TabIndex = 2;
			this.textMaxClients.Text = "20";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(0, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(80, 23);
			this.label4.TabIndex = 0;
			this.label4.Text = "Listen on Port:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textPort
			// 
			this.textPort.Location = new System.Drawing.Point(80, 0);
			this.textPort.Name = "textPort";
			this.textPort.Size = new System.Drawing.Size(40, 20);
			this.textPort.TabIndex = 2;
			this.textPort.Text = "5201";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(472, 16);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(144, 23);
			this.label5.TabIndex = 0;
			this.label5.Text = "Status Messages:";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// listStatusMessages
			// 
			this.listStatusMessages.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.listStatusMessages.BackColor = System.Drawing.SystemColors.Highlight;
			this.listStatusMessages.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.listStatusMessages.ForeColor = System.Drawing.SystemColors.Window;
			this.listStatusMessages.HorizontalScrollbar = true;
			this.listStatusMessages.IntegralHeight = false;
			this.listStatusMessages.ItemHeight = 14;
			this.listStatusMessages.Location = new System.Drawing.Point(472, 48);
			this.listStatusMessages.Name = "listStatusMessages";
			this.listStatusMessages.SelectionMode = System.Windows.Forms.SelectionMode.None;
			this.listStatusMessages.Size = new System.Drawing.Size(384, 136);
			this.listStatusMessages.TabIndex = 4;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(0, 0);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(72, 24);
			this.label6.TabIndex = 0;
			this.label6.Text = "Connect To:";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// buttonStartServer
			// 
			this.buttonStartServer.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.buttonStartServer.Location = new System.Drawing.Point(288, 360);
			this.buttonStartServer.Name = "buttonStartServer";
			this.buttonStartServer.Size = new System.Drawing.Size(80, 24);
			this.buttonStartServer.TabIndex = 5;
			this.buttonStartServer.Text = "Start Server";
			this.buttonStartServer.Click += new System.EventHandler(this.buttonStartServer_Click);
			// 
			// buttonStopServer
			// 
			this.buttonStopServer.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.buttonStopServer.Enabled = false;
			this.buttonStopServer.Location = new System.Drawing.Point(376, 360);
			this.buttonStopServer.Name = "buttonStopServer";
			this.buttonStopServer.Size = new System.Drawing.Size(80, 24);
			this.buttonStopServer.TabIndex = 5;
			this.buttonStopServer.Text = "Stop Server";
			this.buttonStopServer.Click += new System.EventHandler(this.buttonStopServer_Click);
			// 
			// textMessage
			// 
			this.textMessage.Location = new System.Drawing.Point(72, 32);
			this.textMessage.Name = "textMessage";
			this.textMessage.Size = new System.Drawing.Size(368, 20);
			this.textMessage.TabIndex = 6;
			this.textMessage.Text = "";
			this.textMessage.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textMessage_KeyPress);
			this.textMessage.TextChanged += new System.EventHandler(this.textMessage_TextChanged);
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(0, 32);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(64, 16);
			this.label7.TabIndex = 0;
			this.label7.Text = "Send Msg:";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// buttonEveryone
			// 
			this.buttonEveryone.Enabled = false;
			this.buttonEveryone.Location = new System.Drawing.Point(24, 56);
			this.buttonEveryone.Name = "buttonEveryone";
			this.buttonEveryone.Size = new System.Drawing.Size(64, 23);
			this.buttonEveryone.TabIndex = 7;
			this.buttonEveryone.Text = "Everyone";
			this.buttonEveryone.Click += new System.EventHandler(this.buttonEveryone_Click);
			// 
			// buttonAllServers
			// 
			this.buttonAllServers.Enabled = false;
			this.buttonAllServers.Location = new System.Drawing.Point(96, 56);
			this.buttonAllServers.Name = "buttonAllServers";
			this.buttonAllServers.Size = new System.Drawing.Size(72, 23);
			this.buttonAllServers.TabIndex = 7;
			this.buttonAllServers.Text = "All Servers";
			this.buttonAllServers.Click += new System.EventHandler(this.buttonAllServers_Click);
			// 
			// buttonSelectedServer
			// 
			this.buttonSelectedServer.Enabled = false;
			this.buttonSelectedServer.Location = new System.Drawing.Point(176, 56);
			this.buttonSelectedServer.Name = "buttonSelectedServer";
			this.buttonSelectedServer.Size = new System.Drawing.Size(96, 23);
			this.buttonSelectedServer.TabIndex = 7;
			this.buttonSelectedServer.Text = "Selected Server";
			this.buttonSelectedServer.Click += new System.EventHandler(this.buttonSelectedServer_Click);
			// 
			// buttonAllClients
			// 
			this.buttonAllClients.Enabled = false;
			this.buttonAllClients.Location = new System.Drawing.Point(280, 56);
			this.buttonAllClients.Name = "buttonAllClients";
			this.buttonAllClients.Size = new System.Drawing.Size(64, 23);
			this.buttonAllClients.TabIndex = 7;
			this.buttonAllClients.Text = "All Clients";
			this.buttonAllClients.Click += new System.EventHandler(this.buttonAllClients_Click);
			// 
			// buttonSelectedClient
			// 
			this.buttonSelectedClient.Enabled = false;
			this.buttonSelectedClient.Location = new System.Drawing.Point(352, 56);
			this.buttonSelectedClient.Name = "buttonSelectedClient";
			this.buttonSelectedClient.Size = new System.Drawing.Size(88, 23);
			this.buttonSelectedClient.TabIndex = 7;
			this.buttonSelectedClient.Text = "Selected Client";
			this.buttonSelectedClient.Click += new System.EventHandler(this.buttonSelectedClient_Click);
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(0, 56);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(24, 23);
			this.label8.TabIndex = 0;
			this.label8.Text = "To:";
			this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textConnectTo
			// 
			this.textConnectTo.Location = new System.Drawing.Point(72, 0);
			this.textConnectTo.Name = "textConnectTo";
			this.textConnectTo.Size = new System.Drawing.Size(288, 20);
			this.textConnectTo.TabIndex = 8;
			this.textConnectTo.Text = "127.0.0.1:5201";
			// 
			// timer
			// 
			this.timer.Enabled = true;
			this.timer.Interval = 50;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// buttonConnect
			// 
			this.buttonConnect.Location = new System.Drawing.Point(368, 0);
			this.buttonConnect.Name = "buttonConnect";
			this.buttonConnect.Size = new System.Drawing.Size(72, 24);
			this.buttonConnect.TabIndex = 9;
			this.buttonConnect.Text = "Connect";
			this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
			// 
			// panelControls
			// 
			this.panelControls.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.panelControls.Controls.Add(this.buttonEveryone);
			this.panelControls.Controls.Add(this.buttonAllServers);
			this.panelControls.Controls.Add(this.buttonSelectedServer);
			this.panelControls.Controls.Add(this.buttonAllClients);
			this.panelControls.Controls.Add(this.buttonSelectedClient);
			this.panelControls.Controls.Add(this.label8);
			this.panelControls.Controls.Add(this.textConnectTo);
			this.panelControls.Controls.Add(this.label6);
			this.panelControls.Controls.Add(this.buttonConnect);
			this.panelControls.Controls.Add(this.textMessage);
			this.panelControls.Controls.Add(this.label7);
			this.panelControls.Enabled = false;
			this.panelControls.Location = new System.Drawing.Point(16, 392);
			this.panelControls.Name = "panelControls";
			this.panelControls.Size = new System.Drawing.Size(440, 80);
			this.panelControls.TabIndex = 10;
			// 
			// panelSettings
			// 
			this.panelSettings.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.panelSettings.Controls.Add(this.textPort);
			this.panelSettings.Controls.Add(this.label4);
			this.panelSettings.Controls.Add(this.textMaxClients);
			this.panelSettings.Controls.Add(this.label3);
			this.panelSettings.Location = new System.Drawing.Point(16, 360);
			this.panelSettings.Name = "panelSettings";
			this.panelSettings.Size = new System.Drawing.Size(264, 24);
			this.panelSettings.TabIndex = 11;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(472, 192);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(144, 16);
			this.label9.TabIndex = 0;
			this.label9.Text = "Chat Messages:";
			this.label9.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// richtextChatMessages
			// 
			this.richtextChatMessages.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.richtextChatMessages.Location = new System.Drawing.Point(472, 216);
			this.richtextChatMessages.Name = "richtextChatMessages";
			this.richtextChatMessages.ReadOnly = true;
			this.richtextChatMessages.Size = new System.Drawing.Size(384, 256);
			this.richtextChatMessages.TabIndex = 12;
			this.richtextChatMessages.Text = "";
			this.richtextChatMessages.TextChanged += new System.EventHandler(this.richtextChatMessages_TextChanged);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(872, 486);
			this.Controls.Add(this.richtextChatMessages);
			this.Controls.Add(this.panelSettings);
			this.Controls.Add(this.panelControls);
			this.Controls.Add(this.buttonStartServer);
			this.Controls.Add(this.listStatusMessages);
			this.Controls.Add(this.listClients);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.listServers);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.buttonStopServer);
			this.Controls.Add(this.label9);
			this.Name = "Form1";
			this.Text = "Test Program for UDPNetworkNode";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.panelControls.ResumeLayout(false);
			this.panelSettings.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		/// <summary>
		/// Convert.ToInt32 throws on text that is not a number or does not fit an int; each catch
		/// shows a message and returns before the node or any control is touched. "5201" gives port
		/// 5201.
		/// </summary>
		private void buttonStartServer_Click(object sender, System.EventArgs e)
		{
			int port;
			int maxclients;
			try
			{
				port = Convert.ToInt32(textPort.Text);
			}
			catch
			{
				MessageBox.Show("Please specify a valid number for the port.");
				return;
			}
			try
			{
				maxclients = Convert.ToInt32(textMaxClients.Text);
			}
			catch
			{
				MessageBox.Show("Please specify a valid number for the maximum clients.");
				return;
			}
			server.StartServer(port, maxclients);
			// While running, the settings panel is locked so port and client limit cannot change
			// under a live node.
			panelControls.Enabled = true; 
			panelSettings.Enabled = false; 
			buttonStopServer.Enabled = true;
			buttonStartServer.Enabled = false;
		}

		/// <summary>
		/// Start and the settings panel are not re-enabled here; that happens in
		/// server_ServerStopped once the node reports it has stopped.
		/// </summary>
		private void buttonStopServer_Click(object sender, System.EventArgs e)
		{
			server.StopServer();
			buttonStopServer.Enabled = false;
			panelControls.Enabled = false;
		}

		private void timer_Tick(object sender, System.EventArgs e)
		{

		}

		private void buttonConnect_Click(object sender, System.EventArgs e)
		{
			string connectto = textConnectTo.Text;
			string[] args = connectto.Split(':');
			string ip; 
			int port;
			try
			{
				ip = args[0].Trim();
				port = Convert.ToInt32(args[1]);
			}
			catch
			{
				MessageBox.Show("The connection address must be in the format:\naddress:port");
				return;
			}
			server.Connect(ip, port);
		}

		/// <summary>
		/// Stops the node when the window closes.
		/// </summary>
		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			server.StopServer();
		}

		/// <summary>
		/// Setting TopIndex to the last index keeps the newest line in view; with one item it is 0.
		/// </summary>
		private void AddStatusMessage(string message)
		{
			listStatusMessages.Items.Add(message);
			listStatusMessages.TopIndex = listStatusMessages.Items.Count - 1;
		}

		/// <summary>
		/// Assigning SelectedText replaces the current selection, which
		/// richtextChatMessages_TextChanged keeps at the end of the text, so each call appends.
		/// Font and colour must be set before each text assignment to apply to it. Name "You" and
		/// message "hi" add "[ You ] hi" plus a newline.
		/// </summary>
		private void AddChatMessage(string name, string message, System.Drawing.Color color)
		{
			richtextChatMessages.SelectionFont = nameFont;
			richtextChatMessages.SelectionColor = color;
			richtextChatMessages.SelectedText = string.Format("[ {0} ] ", name);
			richtextChatMessages.SelectionFont = messageFont;
			richtextChatMessages.SelectionColor = Color.Black;
			richtextChatMessages.SelectedText = string.Format("{0}\n", message);
		}

		private void server_InternalMessage(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			// Handlers that touch the peer lists take the same lock on the form, so their updates
			// do not overlap with one another.
			lock (this)
			{
				AddStatusMessage(e.Message);
			}
		}

		private void server_ClientConnected(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			lock (this)
			{
				listClients.Items.Add(((IPEndPoint)e.connection.RemoteAddress).Address
					.ToString() + ":" +
					((IPEndPoint)e.connection.RemoteAddress).Port.ToString());
				AddStatusMessage(e.Message);
			}
		}

		private void server_ClientDisconnected(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			lock (this)
			{
				// Remove compares by string equality; if no equal item is in the list, nothing is
				// removed.
				listClients.Items.Remove(((IPEndPoint)e.connection.RemoteAddress).Address
					.ToString() + ":" +
					((IPEndPoint)e.connection.RemoteAddress).Port.ToString());
				AddStatusMessage(e.Message);
			}
		}

		private void server_ServerConnected(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			lock (this)
			{
				listServers.Items.Add(((IPEndPoint)e.connection.RemoteAddress).Address
					.ToString() + ":" +
					((IPEndPoint)e.connection.RemoteAddress).Port.ToString());
				AddStatusMessage(e.Message);
			}
		}

		private void server_ServerDisconnected(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			lock (this)
			{
				listServers.Items.Remove(((IPEndPoint)e.connection.RemoteAddress).Address
					.ToString() + ":" +
					((IPEndPoint)e.connection.RemoteAddress).Port.ToString());
				AddStatusMessage(e.Message);
			}
		}

		private void server_ServerStarted(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			AddStatusMessage(e.Message);
		}

		/// <summary>
		/// Re-enables Start and the settings only after the node reports it has stopped.
		/// </summary>
		private void server_ServerStopped(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			AddStatusMessage(e.Message);
			buttonStartServer.Enabled = true; 
			panelSettings.Enabled = true;
		}

		private void server_ServerStarting(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			AddStatusMessage(e.Message);
		}

		private void server_ServerStopping(object sender, UDPNetworkNode.UdpEventArgs e)
		{
			AddStatusMessage(e.Message);
		}

		private void buttonAllClients_Click(object sender, System.EventArgs e)
		{
			// Empty text sends nothing. Incoming marks connections peers opened to this node,
			// which fill listClients.
			if (textMessage.Text == "") return;
			foreach (string s in listClients.Items)
				SendMessage(s, ConnectionType.incoming);
		}

		private void buttonAllServers_Click(object sender, System.EventArgs e)
		{
			if (textMessage.Text == "") return;
			// Outgoing marks connections this node opened through Connect, which fill listServers.
			foreach (string s in listServers.Items)
				SendMessage(s, ConnectionType.outgoing);
		}

		private void SendMessage(string address, ConnectionType conntype)
		{
			string[] args = address.Split(new char[] {':'});
			UdpConnectionAddress udpadd = new UdpConnectionAddress(
				IPAddress.Parse(args[0]),
				Convert.ToInt32(args[1]), 
				conntype);
			Connection connection = server.GetConnection(udpadd);
			if (connection != null)
			{
				AddChatMessage("You", textMessage.Text, Color.Purple);
				// ASCII encoding turns each non-ASCII character into '?'.
				connection.SendCriticalData(System.Text.Encoding.ASCII.GetBytes(textMessage.Text));
			}
		}

		private void server_DataReceived(Connection connection, byte[] data)
		{
			// Labels the text with the sender's endpoint and decodes it as ASCII, the same
			// encoding SendMessage uses.
			AddChatMessage(string.Format("{0}:{1}", ((IPEndPoint)connection.RemoteAddress).Address,
				((IPEndPoint)connection.RemoteAddress).Port), System.Text.Encoding.ASCII.GetString(data), Color.DarkBlue);
		}

		private void textMessage_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Enter ('\r') sends the message to every peer, like the Everyone button.
			if (e.KeyChar == '\r')
				buttonEveryone_Click(null, null);
		}

		private void buttonEveryone_Click(object sender, System.EventArgs e)
		{
			// The empty-text check lives in each called handler, and both ignore their null
			// arguments.
			buttonAllClients_Click(null, null);
			buttonAllServers_Click(null, null);
		}

		/// <summary>
		/// The button is enabled when a selection existed at the last text change, but the row may
		/// have gone since, so nothing is sent when no server is selected.
		/// </summary>
		private void buttonSelectedServer_Click(object sender, System.EventArgs e)
		{
			if (listServers.SelectedIndex < 0) return;
			SendMessage(listServers.Items[listServers.SelectedIndex].ToString(),
				ConnectionType.outgoing);
		}

		/// <summary>
		/// The same holds for a selected client as for a selected server above.
		/// </summary>
		private void buttonSelectedClient_Click(object sender, System.EventArgs e)
		{
			if (listClients.SelectedIndex < 0) return;
			SendMessage(listClients.Items[listClients.SelectedIndex].ToString(),
				ConnectionType.incoming);
		}

		private void textMessage_TextChanged(object sender, System.EventArgs e)
		{
			// Button states reflect the lists and selections only at the moment of the edit; later
			// peer or selection changes do not update them until the text changes again.
			if (textMessage.Text.Length > 0)
			{
				buttonEveryone.Enabled = true;
				buttonAllServers.Enabled = listServers.Items.Count > 0;
				buttonAllClients.Enabled = listClients.Items.Count > 0;
				buttonSelectedServer.Enabled = listServers.SelectedIndex > -1;
				buttonSelectedClient.Enabled = listClients.SelectedIndex > -1;
			}
			else
			{
				buttonEveryone.Enabled = false;
				buttonAllServers.Enabled = false;
				buttonAllClients.Enabled = false;
				buttonSelectedServer.Enabled = false;
				buttonSelectedClient.Enabled = false;
			}
		}

		private void richtextChatMessages_TextChanged(object sender, System.EventArgs e)
		{
			// Moving the caret to the end makes the next AddChatMessage append there and
			// ScrollToCaret show the newest line. Focus then returns to the message box with its
			// text selected, so typing replaces the last message.
			richtextChatMessages.Focus();
			richtextChatMessages.SelectionStart = richtextChatMessages.TextLength;
			richtextChatMessages.ScrollToCaret();
			textMessage.Focus();
			textMessage.SelectAll();
		}
	}
}

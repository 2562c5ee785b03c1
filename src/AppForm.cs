using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RLA
{
	/// <summary>
	/// The agent's main window: whether it is sniffing, a row for each captured packet, and the
	/// decoded layers of the selected one.
	/// </summary>
	public class AppForm : Form
	{
		// How often the UI thread takes on what the sniffer's thread has handed over, in milliseconds
		private const int UPDATE_INTERVAL = 250;

		private Label m_lblSniffing;
		private ListView m_lvPackets;
		private TreeView m_tvLayers;
		private Timer m_timer;

		// Set from the sniffer's thread, and taken to the controls by the timer on the UI thread
		private bool m_bSniffing;
		private List<Packet> m_newPackets = new List<Packet>();

		public AppForm()
		{
			Text = Boot.AppName;
			Size = new Size(800, 600);

			PictureBox pbLogo = new PictureBox();
			pbLogo.Image = Properties.Resources.logo;
			pbLogo.SizeMode = PictureBoxSizeMode.AutoSize;
			pbLogo.Dock = DockStyle.Left;

			m_lblSniffing = new Label();
			m_lblSniffing.Name = "sniffing";
			m_lblSniffing.Dock = DockStyle.Fill;
			m_lblSniffing.TextAlign = ContentAlignment.MiddleLeft;

			Panel pnlTop = new Panel();
			pnlTop.Dock = DockStyle.Top;
			pnlTop.Height = pbLogo.Height;
			pnlTop.Controls.Add(m_lblSniffing);
			pnlTop.Controls.Add(pbLogo);

			m_lvPackets = new ListView();
			m_lvPackets.Name = "packets";
			m_lvPackets.View = View.Details;
			m_lvPackets.FullRowSelect = true;
			m_lvPackets.MultiSelect = false;
			m_lvPackets.Dock = DockStyle.Fill;
			m_lvPackets.Columns.Add("Id", 60);
			m_lvPackets.Columns.Add("Protocol", 80);
			m_lvPackets.Columns.Add("Description", 600);
			m_lvPackets.SelectedIndexChanged += new EventHandler(OnPacketSelected);

			m_tvLayers = new TreeView();
			m_tvLayers.Name = "layers";
			m_tvLayers.Dock = DockStyle.Fill;

			SplitContainer split = new SplitContainer();
			split.Orientation = Orientation.Horizontal;
			split.Dock = DockStyle.Fill;
			split.Panel1.Controls.Add(m_lvPackets);
			split.Panel2.Controls.Add(m_tvLayers);

			Controls.Add(split);
			Controls.Add(pnlTop);

			m_timer = new Timer();
			m_timer.Interval = UPDATE_INTERVAL;
			m_timer.Tick += new EventHandler(OnUpdate);
			m_timer.Start();
			OnUpdate(this, EventArgs.Empty);

			FormClosed += new FormClosedEventHandler(OnClosed);
		}

		// Updates the sniffing state; called from the sniffer's thread
		public void SetSniffing(bool bSniffing)
		{
			m_bSniffing = bSniffing;
		}

		// Lists a captured packet; called from the sniffer's thread
		public void AddPacket(Packet p)
		{
			lock (m_newPackets)
			{
				m_newPackets.Add(p);
			}
		}

		private void OnUpdate(object sender, EventArgs e)
		{
			m_lblSniffing.Text = m_bSniffing ? "Sniffing" : "Not sniffing";

			Packet[] packets;
			lock (m_newPackets)
			{
				packets = m_newPackets.ToArray();
				m_newPackets.Clear();
			}
			if (packets.Length == 0)
				return;

			m_lvPackets.BeginUpdate();
			foreach (Packet p in packets)
			{
				// The highest layer that decoded describes the packet
				Layer layer = p.Layer4Packet != null ? p.Layer4Packet : p.Layer3Packet != null ? (Layer) p.Layer3Packet : p.Layer2Packet;
				ListViewItem item = new ListViewItem(new string[] {
					"" + p.Id, p.ProtocolName, layer == null ? "" : layer.Description
				});
				item.Tag = p;
				m_lvPackets.Items.Add(item);
			}
			m_lvPackets.EndUpdate();
		}

		// Shows each decoded layer of the selected packet with its values under their fields' names
		private void OnPacketSelected(object sender, EventArgs e)
		{
			m_tvLayers.BeginUpdate();
			m_tvLayers.Nodes.Clear();
			if (m_lvPackets.SelectedItems.Count > 0)
			{
				Packet p = (Packet) m_lvPackets.SelectedItems[0].Tag;
				foreach (Layer layer in new Layer[] { p.Layer2Packet, p.Layer3Packet, p.Layer4Packet })
				{
					if (layer == null)
						continue;

					string strDescription = layer.Description;
					TreeNode node = m_tvLayers.Nodes.Add(layer.Error != null ? layer.Error : strDescription);
					if (layer.DataValues != null)
					{
						foreach (PacketDataValue value in layer.DataValues)
							node.Nodes.Add(GetDisplayName(layer, value.Field) + ": " + value.DisplayValue);
					}
					node.Expand();
				}
			}
			m_tvLayers.EndUpdate();
		}

		private static string GetDisplayName(IPacketDataFieldSource source, string strIName)
		{
			foreach (PacketDataField field in source.GetAllDataFields())
			{
				if (field.IName == strIName)
					return field.DisplayName;
			}
			return strIName;
		}

		private void OnClosed(object sender, FormClosedEventArgs e)
		{
			m_timer.Stop();
			Boot.Exit();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Threading;
using RLA.Protocols.L4;
using RLA.Protocols.L5;

namespace RLA
{
	/// <summary>
	/// The sniffing state machine: reads frames from the capture driver on its own thread, hands
	/// each packet to the main window, and follows TCP dialogues into their layer 5 protocol.
	/// </summary>
	public class PacketSniffer
	{
		/// <summary>
		/// The read size to try first, and the one to retry with when a frame does not fit: it
		/// holds the largest frame (loopback frames reach about 64 KiB) with its 4 byte length.
		/// </summary>
		private const uint READ_SIZE_INITIAL = 0x10000;
		private const uint READ_SIZE_MAX = 0x20000;

		// The pause between tries at opening the driver, in milliseconds
		private const int OPEN_RETRY_PAUSE = 1000;

		private Thread m_tSniff;
		private bool m_bRunSniff;

		// The dialogues by their key; a killed one stays until its conversation ends
		private Dictionary<string, Dialogue> m_dialogues;

		// The protocol of each dialogue that is still undecided or being parsed
		private Dictionary<Dialogue, Layer5Protocol> m_protocols;
		private List<Dialogue> m_parsing;

		public PacketSniffer()
		{
			m_dialogues = new Dictionary<string, Dialogue>();
			m_protocols = new Dictionary<Dialogue, Layer5Protocol>();
			m_parsing = new List<Dialogue>();
			m_bRunSniff = true;
			m_tSniff = new Thread(new ThreadStart(RunSniffThread));
			m_tSniff.Start();
		}

		/// <summary>
		/// Ends the sniffing loop, which closes the driver and clears the UI's sniffing state.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				m_bRunSniff = false;
				Monitor.Pulse(this);
			}

			if (m_tSniff != null)
				m_tSniff.Join();
		}

		private void RunSniffThread()
		{
			LayerViewDriver driver = new LayerViewDriver();

			// Boot may still be installing the driver, so it is started and tried again
			while (m_bRunSniff && !driver.OpenDriver())
			{
				LayerViewDriverInstaller.StartDriver();
				lock (this)
				{
					if (m_bRunSniff)
						Monitor.Wait(this, OPEN_RETRY_PAUSE);
				}
			}

			LayerViewDevice[] devices = driver.Devices;
			if (m_bRunSniff && devices != null && devices.Length > 0 &&
				driver.StartListening(0, LayerViewDriver.LAYERVIEW_PACKET_TYPE_NOT_PROMISCUOUS))
			{
				Console.WriteLine("Sniffing on " + devices[0].DeviceName);
				Boot.SetSniffing(true);

				byte[][] frames;
				while (m_bRunSniff && driver.ReadPackets(READ_SIZE_INITIAL, READ_SIZE_MAX, out frames))
				{
					// Packet.MsTime takes the time to be in microseconds
					ulong lTime = (ulong) (DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10;
					foreach (byte[] frame in frames)
						HandlePacket(new Packet(frame, lTime));
				}
			}

			driver.CloseDriver();
			Boot.SetSniffing(false);
		}

		private void HandlePacket(Packet p)
		{
			AppForm form = Boot.AppForm;
			if (form != null)
				form.AddPacket(p);

			if (p.Layer4Packet is TCPPacket)
				HandleTCPPacket(p);
		}

		/// <summary>
		/// Each new dialogue gets its own HTTPProtocol, asked after each packet whether it can parse
		/// the dialogue until it answers; once it can, it gets this packet and every later one.
		/// </summary>
		private void HandleTCPPacket(Packet p)
		{
			string strKey = Dialogue.GetKey(p);
			Dialogue d;
			if (!m_dialogues.TryGetValue(strKey, out d))
			{
				d = new Dialogue(p);
				m_dialogues[strKey] = d;
				m_protocols[d] = new HTTPProtocol();
			}

			d.AddPacket(p);

			Layer5Protocol protocol;
			if (!d.Killed && m_protocols.TryGetValue(d, out protocol))
			{
				if (!m_parsing.Contains(d))
				{
					short nConfidence = protocol.CanParse(d);
					if (nConfidence > 0)
						m_parsing.Add(d);
					else if (nConfidence < 0)
						d.Kill();
				}

				if (m_parsing.Contains(d))
					protocol.AddPacket(d, p, d.IsClientToServer(p));
			}

			if (d.Killed || d.Ended)
			{
				m_protocols.Remove(d);
				m_parsing.Remove(d);
			}
			if (d.Ended)
				m_dialogues.Remove(strKey);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using RLA;
using RLA.Protocols.L4;
using Xunit;
using static RLA.Tests.Frames;

namespace RLA.Tests
{
	/// <summary>
	/// The agent on the stand-ins: the driver stand-in (which needs root to capture), the installer
	/// stand-in found from the working directory, and a report listener at the port that RLA.ini names.
	/// </summary>
	public class AgentTests
	{
		private readonly string m_strState = Path.Combine(Path.GetTempPath(), "rla-tests-" + Process.GetCurrentProcess().Id + ".installed");

		public AgentTests()
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Environment.SetEnvironmentVariable("LAYERVW_STATE", m_strState);
			File.Delete(m_strState);
		}

		private static void WaitFor(Func<bool> condition, int nSeconds = 20)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(sw.Elapsed.TotalSeconds < nSeconds, "timed out");
				Thread.Sleep(50);
			}
		}

		private static object RunMain(params string[] args)
		{
			return typeof(Packet).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		private static string CaptureOutput(Action action)
		{
			TextWriter previous = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(TextWriter.Synchronized(output));
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(previous);
			}
			return output.ToString();
		}

		private static Dictionary<string, string> ParseForm(string strBody)
		{
			return strBody.Split('&').Select(s => s.Split(new[] { '=' }, 2))
				.ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
		}

		/// <summary> Answers one connection: reads until strUntil, then writes strAnswer and closes </summary>
		private static int Serve(string strUntil, string strAnswer)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() => {
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					string strRead = "";
					while (!strRead.Contains(strUntil))
						strRead += (char) stream.ReadByte();
					byte[] by = U.ToByteArray(strAnswer);
					stream.Write(by, 0, by.Length);
				}
				listener.Stop();
			}) { IsBackground = true }.Start();
			return ((IPEndPoint) listener.LocalEndpoint).Port;
		}

		private static string Exchange(int nPort, string strSend)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", nPort))
			{
				byte[] by = U.ToByteArray(strSend);
				client.GetStream().Write(by, 0, by.Length);
				return new StreamReader(client.GetStream()).ReadToEnd();
			}
		}

		/// <summary>
		/// Starts the agent as its own entry point does, waits until its window says that it is
		/// sniffing, runs the action, then closes the window; the agent must then end. Returns what it printed.
		/// </summary>
		private static string RunAgent(Action action)
		{
			return CaptureOutput(() => {
				Thread tMain = new Thread(() => RunMain());
				tMain.SetApartmentState(ApartmentState.STA);
				tMain.Start();

				Form form = null;
				WaitFor(() => (form = Application.OpenForms.OfType<AppForm>().FirstOrDefault()) != null &&
					form.Controls.Find("sniffing", true)[0].Text == "Sniffing");
				action();
				form.Invoke(new MethodInvoker(form.Close));
				Assert.True(tMain.Join(30000));
			});
		}

		/// <summary> Listens at the report server's address and keeps each posted form </summary>
		private static HttpListener ListenForReports(List<Dictionary<string, string>> reports)
		{
			HttpListener reportListener = new HttpListener();
			reportListener.Prefixes.Add(INI.Server.TrimEnd('/') + "/");
			reportListener.Start();
			new Thread(() => {
				try
				{
					while (true)
					{
						HttpListenerContext ctx = reportListener.GetContext();
						string strBody = new StreamReader(ctx.Request.InputStream).ReadToEnd();
						lock (reports) reports.Add(ParseForm(strBody));
						ctx.Response.Close();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			return reportListener;
		}

		[Fact]
		public void AgentInstallsTheDriverAndReportsCapturedHttpOnce()
		{
			List<Dictionary<string, string>> reports = new List<Dictionary<string, string>>();
			HttpListener reportListener = ListenForReports(reports);

			string strOutput = RunAgent(() => {
				int nPlainPort = Serve("\n", "welcome\r\n");
				Assert.Equal("welcome\r\n", Exchange(nPlainPort, "hello\r\n"));
				int nHttpPort = Serve("\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello");
				Assert.EndsWith("hello", Exchange(nHttpPort, "GET /page?q=1 HTTP/1.1\r\nHost: 127.0.0.1:" + nHttpPort + "\r\n\r\n"));

				WaitFor(() => { lock (reports) return reports.Any(r => r["passivehttp.url"] == "/page?q=1"); });
				Thread.Sleep(1500);
				lock (reports)
				{
					Dictionary<string, string> report = reports.Single(r => r["passivehttp.url"] == "/page?q=1");
					Assert.Equal("passivehttp", report["plugin"]);
					Assert.Equal(INI.SID, report["sid"]);
					Assert.Equal("127.0.0.1:" + nHttpPort, report["passivehttp.host"]);
					Assert.Equal("GET", report["passivehttp.method"]);
					Assert.Equal("200 OK", report["passivehttp.code"]);
					Assert.Equal("5", report["passivehttp.pagesize"]);
					foreach (string strTime in new[] { "requesttime", "pagetime", "responsetime", "totaltime" })
						Assert.True(long.Parse(report["passivehttp." + strTime]) >= 0);
					Assert.DoesNotContain(reports, r => r["passivehttp.host"].EndsWith(":" + nPlainPort));
				}
			});
			reportListener.Close();

			Assert.Contains("Install driver: success", strOutput);
			Assert.Contains("Closed driver handle", strOutput);
		}

		[Fact]
		public void ResultAddedAsThePostThreadStartsIsPosted()
		{
			List<Dictionary<string, string>> reports = new List<Dictionary<string, string>>();
			HttpListener reportListener = ListenForReports(reports);
			ReportResults results = new ReportResults();
			// Holding its lock keeps the post thread from reaching its wait before the result is added
			lock (results)
				results.AddResult("&first=1", null, "test", 1);

			WaitFor(() => { lock (reports) return reports.Count == 1; }, 5);
			results.Stop();
			reportListener.Close();
		}

		[Fact]
		public void WindowSaysSniffingWhenTheDriverOpensBeforeIt()
		{
			File.WriteAllText(m_strState, "");

			Assert.DoesNotContain("Install driver", RunAgent(() => { }));
		}

		[Fact]
		public void FormListsAPacketAndShowsItsNamedValues()
		{
			using (AppForm form = new AppForm())
			{
				form.Show();
				Assert.Equal("Not sniffing", form.Controls.Find("sniffing", true)[0].Text);
				form.AddPacket(new Packet(Tcp(40000, 80, 1, TCPPacket.FLAGS_ACK, "x"), 1));
				form.AddPacket(new Packet(IPv4(2, new byte[10] { 0x11, 0, 0, 0, 0, 0, 0, 0, 0, 0 }), 1));

				ListView lvPackets = (ListView) form.Controls.Find("packets", true)[0];
				TreeView tvLayers = (TreeView) form.Controls.Find("layers", true)[0];
				WaitFor(() => { Application.DoEvents(); return lvPackets.Items.Count == 2; });
				Assert.Equal(new[] { "TCP", "TCP 40000 ==> 80 [ACK]" }, new[] { lvPackets.Items[0].SubItems[1].Text, lvPackets.Items[0].SubItems[2].Text });

				lvPackets.Items[0].Selected = true;
				Application.DoEvents();
				Assert.Equal(new[] { "Ethernet 00-11-22-33-44-55 ==> 66-77-88-99-aa-bb", "IPv4 192.0.2.1 ==> 192.0.2.2", "TCP 40000 ==> 80 [ACK]" },
					tvLayers.Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Contains("Src MAC: 00-11-22-33-44-55", tvLayers.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Contains("Src IP: 192.0.2.1", tvLayers.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Contains("Dst Port: 80", tvLayers.Nodes[2].Nodes.Cast<TreeNode>().Select(n => n.Text));

				// A layer that failed to decode shows its error
				lvPackets.Items[1].Selected = true;
				Application.DoEvents();
				Assert.StartsWith("Invalid packet length", tvLayers.Nodes[2].Text);
			}
		}

		[Fact]
		public void DriverListsLoopbackAndReadsBackADatagram()
		{
			File.WriteAllText(m_strState, "");
			LayerViewDriver driver = new LayerViewDriver();
			Assert.True(driver.OpenDriver());
			int nLoopback = Array.FindIndex(driver.Devices, dev => dev.DeviceName == "lo");
			Assert.True(driver.StartListening((uint) nLoopback, LayerViewDriver.LAYERVIEW_PACKET_TYPE_NOT_PROMISCUOUS));

			byte[] payload = U.ToByteArray("datagram " + Guid.NewGuid());
			int nSeen = 0;
			using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				udp.Send(payload, payload.Length, (IPEndPoint) udp.Client.LocalEndPoint);
				Stopwatch sw = Stopwatch.StartNew();
				while (sw.Elapsed.TotalSeconds < 3)
				{
					// 64 bytes hold no frame, so each read is retried at the larger size
					byte[][] frames;
					Assert.True(driver.ReadPackets(64, 0x20000, out frames));
					nSeen += frames.Count(f => {
						Packet p = new Packet(f, 1);
						return p.Layer4Packet is UDPPacket && p.Layer4Packet.GetData().SequenceEqual(payload);
					});
				}
			}
			driver.CloseDriver();

			Assert.Equal(1, nSeen);
		}

		[Fact]
		public void InstallerInstallsStartsAndUninstalls()
		{
			Assert.False(LayerViewDriverInstaller.IsDriverInstalled());
			Assert.False(LayerViewDriverInstaller.StartDriver());

			LayerViewDriverInstaller installer = new LayerViewDriverInstaller();
			Assert.True(installer.StartInstall());
			WaitFor(() => installer.Complete);
			Assert.True(installer.Success);
			Assert.True(LayerViewDriverInstaller.IsDriverInstalled());
			Assert.True(LayerViewDriverInstaller.StartDriver());

			Assert.True(installer.StartUninstall());
			WaitFor(() => installer.Complete);
			Assert.True(installer.Success);
			Assert.False(LayerViewDriverInstaller.IsDriverInstalled());

			// A 32-bit process on 64-bit Windows sees x86 and, beside it, the machine's own architecture
			Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
			Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", "AMD64");
			try
			{
				Assert.Contains("Running installer exe layerviewinstall64.exe", CaptureOutput(() => installer.StartInstall()));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
				Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
			}
		}

		[Fact]
		public void UninstallArgumentPrintsItsResult()
		{
			File.WriteAllText(m_strState, "");

			Assert.Contains("Uninstall driver: success", CaptureOutput(() => RunMain("/UNINSTALL")));
			Assert.Contains("Uninstall driver: failed", CaptureOutput(() => RunMain("/UNINSTALL")));
		}
	}
}

using System;
using System.Windows.Forms;

namespace RLA
{
	/// <summary>
	/// The main driver class that boots and otherwise controls the ultimate dataviewing experience.
	/// </summary>
	class Boot
	{
		private static ReportResults g_reportResults;
		private static PacketSniffer g_packetSniffer;
		private static AppForm g_appForm;
		private static bool g_bSniffing;
		private static object g_sniffingLock = new object();

		static public ReportResults ReportResults
		{
			get { return g_reportResults; }
		}

		static public PacketSniffer PacketSniffer
		{
			get { return g_packetSniffer; }
		}

		static public AppForm AppForm
		{
			get { return g_appForm; }
		}

		static public string AppName
		{
			get { return "BRANELOR Remote Listening Agent"; }
		}

		// Updates the UI's sniffing state
		static public void SetSniffing( bool bSniffing )
		{
			// The UI may not exist yet, and in uninstall mode it is never created, so this is
			// guarded; the state is kept for the UI to take when it is created.
			lock ( g_sniffingLock )
			{
				g_bSniffing = bSniffing;
				if ( g_appForm != null )
					g_appForm.SetSniffing( bSniffing );
			}
		}

		// Stops all Sniffing state machines and exits the application
		static public void Exit()
		{
			if ( g_reportResults != null )
				g_reportResults.Stop();

			// Stops report results before the sniffer, then ends the message loop.
			if ( g_packetSniffer != null )
				PacketSniffer.Stop();

			Application.Exit();
		}

		/// <summary>
		/// The main entry point for the dataviewers application.
		/// </summary>
		[STAThread]
		static public void Main( string[] args )
		{
			// Only the first argument is checked, and the check ignores case.
			string firstArg = args.Length>0 ? args[0].ToLower() : null;
			if ( firstArg != null && ( firstArg.Equals( "uninstall" ) || firstArg.Equals( "-uninstall" ) || firstArg.Equals( "/uninstall" ) ) )
			{
				LayerViewDriverInstaller installer = new LayerViewDriverInstaller();

				if ( !installer.StartUninstall() )
				{
					Console.WriteLine( "Driver uninstaller could not be started" );
				}

				// This polls until the uninstaller reports Complete, even after a failed start, so
				// the loop depends on Complete becoming true on failure too.
				while ( !installer.Complete )
				{
					try
					{
						System.Threading.Thread.Sleep( 500 );
					}
					catch ( Exception ) { }
				}

				Console.WriteLine( "Uninstall driver: " + ( (installer.Success) ? "success" : "failed" ) );
				// Uninstall mode returns before any form or sniffer is created.
				return;
			}

			// Prepare this windows application
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault( false );

			// Set up report results, packet sniffer state machines
			g_reportResults = new ReportResults();
			g_packetSniffer = new PacketSniffer();

			// Set up the application form, which boots UI threads
			g_appForm = new AppForm();
			lock ( g_sniffingLock )
			{
				g_appForm.SetSniffing( g_bSniffing );
			}

			// The install runs after the form is constructed but before the message loop starts,
			// and blocks until it completes. A failure is only printed and the form still runs.
			if ( !LayerViewDriverInstaller.IsDriverInstalled() )
			{
				LayerViewDriverInstaller installer = new LayerViewDriverInstaller();

				installer.StartInstall();

				while ( !installer.Complete )
				{
					try
					{
						System.Threading.Thread.Sleep( 500 );
					}
					catch ( Exception ) { }
				}

				Console.WriteLine( "Install driver: " + ( ( installer.Success ) ? "success" : "failed" ) );
			}

			// Start the main application form window
			Application.Run( AppForm );
		}
	}
}

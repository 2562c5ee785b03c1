using System;
using System.Diagnostics;

namespace RLA
{
	public class LayerViewDriverInstaller
	{
		/**
		 * Return whether the driver is installed.
		 */
		public static bool IsDriverInstalled()
		{
			// Installed means the driver can be opened; it is closed again straight away.
			LayerViewDriver driv = new LayerViewDriver();
			bool bResult = driv.OpenDriver();
			driv.CloseDriver();
			return bResult;
		}

		/**
		 * Start the driver.
		 * The driver must be installed first.
		 * Return whether the driver was started successfully.
		 */
		public static bool StartDriver()
		{
			Process p = GetInstallDriverProcess("-start");
			if (p != null)
			{
				try
				{
					// Waits up to 60 seconds, then kills the installer if it is still running;
					// only exit code 234 counts as success.
					p.WaitForExit(60000);
				}
				catch (Exception exc)
				{
					Console.WriteLine("Error starting driver: " + exc);
					Console.WriteLine(exc.StackTrace);
				}
				if (!p.HasExited)
					p.Kill();
				bool bResult = p.HasExited && p.ExitCode == 234;
				p.Close();
				return bResult;
			}
			return false;
		}

		private static bool Need64BitDriver
		{
			get
			{
				// Any architecture value containing "64" selects the 64-bit installer executable. A 32-bit
				// process on 64-bit Windows sees x86 here, and the machine's own in PROCESSOR_ARCHITEW6432.
				string procarch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
					Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
				return procarch != null &&
					procarch.IndexOf("64") >= 0;
			}
		}

		private static Process GetInstallDriverProcess(string args)
		{
			bool need64Bit = Need64BitDriver;
			ProcessStartInfo pi;
			// The installer is resolved by a relative name, so it must be found from the working
			// directory or PATH.
			pi = new ProcessStartInfo("layerviewinstall" + (need64Bit ? "64" : "") + ".exe", args);
			pi.CreateNoWindow = true;
			pi.ErrorDialog = false;
			pi.WindowStyle = ProcessWindowStyle.Hidden;
			try
			{
				Console.WriteLine("Running installer exe " + pi.FileName);
				return Process.Start(pi);
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc);
				Console.WriteLine(exc.StackTrace);
				return null;
			}
		}

		private Process m_process;
		public LayerViewDriverInstaller()
		{
		}

		/// <summary>
		/// Kills any installer still running when this object is finalized.
		/// </summary>
		~LayerViewDriverInstaller()
		{
			if (m_process != null)
			{
				try
				{
					m_process.Kill();
				}
				catch (Exception) { }
				m_process.Close();
			}
		}

		/**
		 * Return whether the process has finished running
		 *  so that we can access its exit code.
		 */
		public bool Complete
		{
			get { return m_process == null || m_process.HasExited; }
		}

		/**
		 * Return whether the process returned success.
		 * This must only be accessed if the Complete property returns true.
		 */
		public bool Success
		{
			// Exit code 234 is the only result treated as success, matching StartDriver.
			get { return m_process != null && m_process.ExitCode == 234; }
		}

		/**
		 * Begin uninstalling the driver.
		 * @return Whether the uninstall process was started successfully.
		 */
		public bool StartUninstall() { return RunInstallDriverProcess(false); }

		/**
		 * Begin installing the driver.
		 * @return Whether the install process was started successfully.
		 */
		public bool StartInstall() { return RunInstallDriverProcess(true); }

		/**
		 * Stop any invocations of the driver installer that are running.
		 */
		public void Stop()
		{
			if (m_process != null && m_process.HasExited == false)
				m_process.Kill();
		}

		private bool RunInstallDriverProcess(bool bInstall)
		{
			// Kills any previous run first, so only one installer process is tracked per instance.
			Stop();
			if (m_process != null)
				m_process.Close();

			// An empty argument installs; "-uninstall" removes the driver.
			m_process = GetInstallDriverProcess(bInstall ? "" : "-uninstall");
			return m_process != null;
		}
	}
}

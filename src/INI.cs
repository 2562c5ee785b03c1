using System;
using System.Collections.Generic;
using System.IO;

namespace RLA
{
	/// <summary>
	/// The agent's settings, read once from the key=value file RLA.ini next to RLA.exe.
	/// </summary>
	public static class INI
	{
		private static Dictionary<string, string> g_settings = Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RLA.ini"));

		/// <summary> The report server that results are posted to, e.g. http://host:port </summary>
		public static string Server
		{
			get { return Get("Server"); }
		}

		/// <summary> The id that this agent reports under </summary>
		public static string SID
		{
			get { return Get("SID"); }
		}

		private static string Get(string strKey)
		{
			string strValue;
			return g_settings.TryGetValue(strKey, out strValue) ? strValue : null;
		}

		// Lines without '=' (comments, blank lines) are passed over
		private static Dictionary<string, string> Read(string strPath)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			foreach (string strLine in File.ReadAllLines(strPath))
			{
				int nPos = strLine.IndexOf('=');
				if (nPos > 0 && !strLine.StartsWith("#"))
					settings[strLine.Substring(0, nPos).Trim()] = strLine.Substring(nPos + 1).Trim();
			}
			return settings;
		}
	}
}

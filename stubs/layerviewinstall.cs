// Stand-in for the LayerVw driver's installer program, layerviewinstall.exe, as LayerViewDriverInstaller
// runs it: no argument installs the driver, -uninstall removes it, -start starts it. Installed means that
// the state file exists ($LAYERVW_STATE, else layervw.installed in the temp folder), which the driver
// stand-in (layervw.c) checks. Each exits 234 on success and 1 when the driver isn't installed.
using System;
using System.IO;

namespace RLA.Stubs
{
	class LayerViewInstall
	{
		const int EXIT_SUCCESS = 234;
		const int EXIT_NOT_INSTALLED = 1;
		const int EXIT_USAGE = 2;

		static int Main(string[] args)
		{
			string strState = Environment.GetEnvironmentVariable("LAYERVW_STATE");
			if (string.IsNullOrEmpty(strState))
				strState = Path.Combine(Path.GetTempPath(), "layervw.installed");

			string strArg = args.Length > 0 ? args[0] : "";
			if (strArg == "")
			{
				File.WriteAllText(strState, "installed\n");
				return EXIT_SUCCESS;
			}
			if (strArg != "-uninstall" && strArg != "-start")
				return EXIT_USAGE;
			if (!File.Exists(strState))
				return EXIT_NOT_INSTALLED;
			if (strArg == "-uninstall")
				File.Delete(strState);
			return EXIT_SUCCESS;
		}
	}
}

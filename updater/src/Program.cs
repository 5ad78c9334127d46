/*
 * Prints the available version split into digits and suffix, then downloads the update into the
 * folder given first, using the de source when the second argument is de. Exit code 2 means no
 * folder was given, 0 that an .msi path was printed, and 1 that nothing was downloaded.
 */
using System;

namespace updater
{
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: updater <destination folder> [de]");
				return 2;
			}
			bool l_use_de = args.Length > 1 && args[1] == "de";
			string l_digits = "", l_suffix = "";
			Helpers.SplitVersionSuffix(Helpers.getAvailableVersion(l_use_de), ref l_digits, ref l_suffix);
			Console.WriteLine("available version: " + l_digits + " " + l_suffix);
			return Download(args[0], l_use_de) ? 0 : 1;
		}
		//apart from Main, so that a runtime without WPF prints the version before it stops here
		static unsafe bool Download(string path, bool use_de)
		{
			// fixed pins the strings so that the Downloader can take them as char pointers.
			fixed (char* l_title1 = "Connecting...", l_title2 = "Downloading update", l_cancel = "Cancel", l_path = path)
			{
				using (var l_downloader = new Downloader(l_title1, l_title2, l_cancel, l_path, use_de ? 1 : 0))
				{
					if (l_downloader.doDownload())
					{
						Console.WriteLine(l_downloader.getMsiPath());
						return true;
					}
				}
			}
			Console.WriteLine("nothing was downloaded");
			return false;
		}
	}
}

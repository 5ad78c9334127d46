// Stand-in for the host editing program's part in a start: it sets the project from its command line
// (width height fps [interlaced] [rendering]), loads the plug-in's server and serves until its input
// ends or reads "quit".
using System;
using System.Globalization;
using System.Linq;
using BogartCompoesyInterconnect;
using bcic;

static class Program
{
	static void Main(string[] args)
	{
		Module1.SetProject(int.Parse(args[0]), int.Parse(args[1]), double.Parse(args[2], CultureInfo.InvariantCulture), args.Contains("interlaced"), 0);
		Module1.Rendering = args.Contains("rendering");
		Server.HostOpen();
		Console.WriteLine("serving " + Defines.BogartHostAddress + "/" + Defines.BogartEndpoint);
		string line;
		while ((line = Console.ReadLine()) != null && line != "quit") { }
		Server.HostClose();
	}
}

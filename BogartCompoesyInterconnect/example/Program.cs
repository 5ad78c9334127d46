/*
 * Checks whether the plug-in's named-pipe service answers and prints the result; if it does, asks
 * it for the project info and prints each field with its value.
 */
using System;
using System.ServiceModel;
using BogartCompoesyInterconnect;

static class Program
{
	static void Main()
	{
		bool found = Utils.CheckPipe(Defines.BogartHostAddress, Defines.BogartEndpoint);
		Console.WriteLine(found);
		if (!found)
			return;
		var factory = new ChannelFactory<IBogartCompoesyInterconnect>(
			new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
			new EndpointAddress(Defines.BogartHostAddress + "/" + Defines.BogartEndpoint));
		var info = factory.CreateChannel().GetProjectInfo();
		// GetFields returns only public fields, so any property of ProjectInfo is not printed.
		foreach (var field in typeof(ProjectInfo).GetFields())
			Console.WriteLine(field.Name + " " + field.GetValue(info));
		factory.Close();
	}
}

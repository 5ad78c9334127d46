/*
 * Tests the plug-in's pipe server end to end. Before each test the host project is set to 720 by
 * 576 at 25 fps, interlaced, pixel-aspect code 2, the server is opened and a client channel is
 * made; Dispose closes the server. The tests read the project info, check that import is refused
 * while rendering, and follow an import's records onto the host meter until it ends.
 */
using System;
using System.IO.Pipes;
using System.ServiceModel;
using System.Threading;
using BogartCompoesyInterconnect;
using bcic;
using Xunit;

// The tests share one pipe address and the host's one project.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerTests : IDisposable
{
	readonly IBogartCompoesyInterconnect _client;

	public ServerTests()
	{
		Module1.SetProject(720, 576, 25, true, 2);
		Module1.Rendering = false;
		Assert.True(Server.HostOpen());
		_client = new ChannelFactory<IBogartCompoesyInterconnect>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
			new EndpointAddress(Defines.BogartHostAddress + "/" + Defines.BogartEndpoint)).CreateChannel();
	}

	public void Dispose() { Server.HostClose(); }

	bool Listening() { return Utils.CheckPipe(Defines.BogartHostAddress, Defines.BogartEndpoint); }

	[Fact]
	public void OpenAnswersTheProjectAndCloseFreesThePipe()
	{
		Assert.True(Listening());
		var info = _client.GetProjectInfo();
		// The host's block holds 288, half of 576, and code 2 is 1422 thousandths in its table;
		// the client is expected to see the whole 576 and 1422.
		Assert.Equal((720, 576, 720, 576, 1, 25.0, 1422), (info.Width, info.Height, info.InnerWidth, info.InnerHeight, info.Interlace, info.FPS, info.PixelAspect));

		Module1.SetProject(1920, 1080, 50, false, 0);
		info = _client.GetProjectInfo();
		// The host block holds 0 for interlaced and 1 for progressive, the reverse of the expected
		// Interlace values 1 and 0.
		Assert.Equal((1080, 0, 50.0, 1000), (info.Height, info.Interlace, info.FPS, info.PixelAspect));

		Server.HostClose();
		Assert.False(Listening());
	}

	[Fact]
	public void ImportIsPossibleOnlyWhileTheHostIsNotRendering()
	{
		Module1.Rendering = true;
		Assert.False(_client.ImportPossible());
		Module1.Rendering = false;
		Assert.True(_client.ImportPossible());
	}

	[Fact]
	public void ImportShowsTheRecordsOnTheMeterUntilItEnds()
	{
		Module1.Rendering = true;
		Assert.False(_client.ImportStart("bcic_test", true, 16));
		Module1.Rendering = false;
		Assert.False(_client.ImportStart("", true, 16));
		Assert.False(Module1.MeterOpen);

		Assert.True(_client.ImportStart("bcic_test", true, 16));
		Assert.False(_client.ImportStart("bcic_other", true, 16));
		_client.ImportSetLevelAdd(100);
		using (var pipe = new NamedPipeClientStream(".", "bcic_test", PipeDirection.Out))
		{
			pipe.Connect(5000);
			pipe.Write(new byte[3 * 16], 0, 3 * 16);
		}
		// Three whole 16-byte records give three progress callbacks; added to the level of 100 the
		// meter is expected at 103, polled for up to five seconds.
		for (int i = 0; i < 50 && Module1.MeterPosition != 103; i++)
			Thread.Sleep(100);
		Assert.Equal(103u, Module1.MeterPosition);
		_client.ImportSetText1("importing");
		Assert.Equal("importing", Module1.MeterText);

		_client.ImportEnd();
		Assert.False(Module1.MeterOpen);
		// A second ImportEnd and a text set after the end are expected to change nothing, so the
		// meter keeps its last text.
		_client.ImportEnd();
		_client.ImportSetText1("no import open");
		Assert.Equal("importing", Module1.MeterText);
	}

	[Fact]
	public void ImportEndStopsAnImportThatNoClientJoined()
	{
		Assert.True(_client.ImportStart("bcic_test", false, 16));
		_client.ImportEnd();
		Assert.False(Module1.MeterOpen);
		Assert.True(_client.ImportStart("bcic_test", false, 16));
		_client.ImportEnd();
	}
}

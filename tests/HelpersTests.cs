/*
 * Tests the updater's helpers against a local HTTP listener. The constructor picks a free loopback
 * port, serves _files on it from a background thread and makes it the default web proxy, so a
 * request for any host is answered from the dictionary by its path. Each test fills in the paths
 * it needs before calling a helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using updater;
using Xunit;

// The updater's host is reached through a proxy on this machine that serves _files.
public class HelpersTests : IDisposable
{
	readonly HttpListener _listener = new HttpListener();
	readonly Dictionary<string, string> _files = new Dictionary<string, string>();

	public HelpersTests()
	{
		// Port 0 lets the system choose a free port; the probe is stopped at once and only its
		// number is kept for the listener.
		var l_probe = new TcpListener(IPAddress.Loopback, 0);
		l_probe.Start();
		int l_port = ((IPEndPoint)l_probe.LocalEndpoint).Port;
		l_probe.Stop();
		_listener.Prefixes.Add("http://*:" + l_port + "/");
		_listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + l_port + "/");
	}

	void Serve()
	{
		try
		{
			for (;;)
			{
				var l_context = _listener.GetContext();
				var l_body = Encoding.UTF8.GetBytes(_files[l_context.Request.Url.AbsolutePath]);
				l_context.Response.OutputStream.Write(l_body, 0, l_body.Length);
				l_context.Response.Close();
			}
		}
		catch (Exception) { }
	}

	/// <summary>
	/// Closing the listener makes the blocked GetContext throw, which the catch in Serve swallows,
	/// ending its loop.
	/// </summary>
	public void Dispose() { _listener.Close(); }

	[Fact]
	public void AvailableVersionComesFromTheLanguagesFolder()
	{
		_files["/version-en/version.txt"] = "2.10.3";
		_files["/version-de/version.txt"] = "2.10.4 Beta 2";
		Assert.Equal("2.10.3", Helpers.getAvailableVersion(false));
		Assert.Equal("2.10.4 Beta 2", Helpers.getAvailableVersion(true));
	}

	[Fact]
	public void DownloadLinkIsCompletedOrRefused()
	{
		_files["/version-en/ziel.txt"] = @"www.example.org\files\setup.zip";
		Assert.Equal("http://www.example.org/files/setup.zip", Helpers.getDownloadLink(false));
		_files["/version-en/ziel.txt"] = "http://www.example.org/files/setup.exe";
		Assert.Equal("", Helpers.getDownloadLink(false));
	}

	[Fact]
	public void VersionSplitsIntoDigitsAndSuffix()
	{
		string l_digits = null, l_suffix = null;
		Helpers.SplitVersionSuffix("2.10.3 Beta 1", ref l_digits, ref l_suffix);
		// The suffix is expected in lower case with its space removed: "Beta 1" becomes "beta1".
		Assert.Equal(("2.10.3", "beta1"), (l_digits, l_suffix));
	}

	[Fact]
	public void CleanDestinationDeletesOnlyZipAndMsi()
	{
		var l_path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(l_path);
		foreach (var l_name in new[] { "a.zip", "b.msi", "c.txt" })
			File.WriteAllText(Path.Combine(l_path, l_name), "");
		Helpers.CleanDestination(l_path);
		Assert.Equal(new[] { Path.Combine(l_path, "c.txt") }, Directory.GetFiles(l_path));
		Directory.Delete(l_path, true);
	}
}

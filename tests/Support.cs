using System.Net;
using System.Net.Sockets;
using Ro3Emu.Patcher;
using Ro3Emu.Stubs;

// Some tests point HOME and XDG_CONFIG_HOME (the user's folders) at temporary ones.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ro3Emu.Tests;

/// <summary>
/// Temporary folders and files for one test each.
/// </summary>
static class Temp
{
	public static string Folder()
	{
		var path = Path.Combine(Path.GetTempPath(), "ro3-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}

	public static string File(string text, string name = "launcher.json")
	{
		var path = Path.Combine(Folder(), name);
		System.IO.File.WriteAllText(path, text);
		return path;
	}
}

/// <summary>
/// A repository folder served by the repository stand-in on a free loopback port.
/// </summary>
sealed class ServedRepository : IDisposable
{
	readonly HttpListener _listener;

	public ServedRepository()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		_listener = Repository.Serve(Folder, port);
		Client = new RepositoryClient(new Uri($"http://127.0.0.1:{port}"));
	}

	public string Folder { get; } = Temp.Folder();

	public RepositoryClient Client { get; }

	public void Dispose() => _listener.Close();
}

// Stand-in for the update repository and the game server's status file, not the real server:
// publishes a folder of game files (or a launcher build) into a repository folder in the format
// the launcher's Patcher reads, and serves a folder over HTTP on 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Ro3Emu.Stubs;

/// <summary>
/// The repository stand-in's commands: publish, launcher and serve.
/// </summary>
public static class Repository
{
	public static async Task<int> Main(string[] args)
	{
		switch (args)
		{
			case ["publish", var game, var repo, var channel, var version, .. var notes]:
				Publish(game, repo, channel, version, notes);
				return 0;
			case ["launcher", var exe, var repo, var channel, var version]:
				PublishLauncher(exe, repo, channel, version);
				return 0;
			case ["serve", var folder, .. var port]:
				using (Serve(folder, port is [var p] ? int.Parse(p) : 8790))
				{
					Console.WriteLine("Serving " + Path.GetFullPath(folder) + "; Ctrl+C stops.");
					await Task.Delay(Timeout.Infinite);
				}
				return 0;
			default:
				Console.Error.WriteLine("""
					usage: publish <game folder> <repository folder> <channel> <version> [note ...]
					       launcher <exe> <repository folder> <channel> <version>
					       serve <folder> [port, 8790 by default]
					""");
				return 2;
		}
	}

	/// <summary>
	/// Cuts every file into fixed-size chunks stored gzip-compressed under their SHA-256, writes the
	/// version's manifest, points the channel at it and adds the version's notes.
	/// </summary>
	public static void Publish(string game, string repo, string channel, string version, string[] notes, int chunkSize = 1 << 20)
	{
		Directory.CreateDirectory(Path.Combine(repo, "chunks"));
		var files = new JsonArray();
		foreach (var file in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order())
		{
			var bytes = File.ReadAllBytes(file);
			var chunks = new JsonArray();
			for (var at = 0; at < bytes.Length; at += chunkSize)
			{
				var piece = bytes.AsSpan(at, Math.Min(chunkSize, bytes.Length - at));
				var hash = Convert.ToHexStringLower(SHA256.HashData(piece));
				var stored = Path.Combine(repo, "chunks", hash);
				if (!File.Exists(stored))
				{
					using var gzip = new GZipStream(File.Create(stored), CompressionLevel.Optimal);
					gzip.Write(piece);
				}
				chunks.Add(new JsonObject { ["hash"] = hash, ["size"] = piece.Length, ["storedSize"] = new FileInfo(stored).Length });
			}
			var path = Path.GetRelativePath(game, file).Replace('\\', '/');
			files.Add(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["chunks"] = chunks });
		}
		Write(Path.Combine(repo, "manifests", version + ".json"), new JsonObject { ["version"] = version, ["files"] = files });
		Update(Path.Combine(repo, "channels", channel + ".json"), pointer =>
		{
			pointer["version"] = version;
			pointer["manifest"] = $"manifests/{version}.json";
		});
		if (notes.Length > 0)
			Update(Path.Combine(repo, "channels", channel + "-notes.json"), file =>
				((file["versions"] ??= new JsonObject()).AsObject())[version] = new JsonArray([.. notes.Select(n => JsonValue.Create(n))]));
	}

	/// <summary>Stores a launcher build under its version and names it in the channel.</summary>
	public static void PublishLauncher(string exe, string repo, string channel, string version)
	{
		var path = $"launcher/{version}/{Path.GetFileName(exe)}";
		Directory.CreateDirectory(Path.Combine(repo, "launcher", version));
		File.Copy(exe, Path.Combine(repo, path), true);
		var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(exe)));
		Update(Path.Combine(repo, "channels", channel + ".json"), pointer =>
			pointer["launcher"] = new JsonObject { ["version"] = version, ["path"] = path, ["sha256"] = hash });
	}

	/// <summary>Serves the folder's files on 127.0.0.1 and localhost at the port; 404 for what it lacks.</summary>
	public static HttpListener Serve(string folder, int port)
	{
		var root = Path.GetFullPath(folder);
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Prefixes.Add($"http://localhost:{port}/");
		listener.Start();
		_ = Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); }
				catch (Exception) when (!listener.IsListening) { return; }
				var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
				if (path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path))
					await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(path));
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
		});
		return listener;
	}

	static void Update(string path, Action<JsonObject> change)
	{
		var json = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
		change(json);
		Write(path, json);
	}

	static void Write(string path, JsonNode json)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, json.ToJsonString());
	}
}

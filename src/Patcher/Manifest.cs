using System.Text.Json.Serialization;

namespace Ro3Emu.Patcher;

/// <summary>
/// A channel's pointer file: the current version, its manifest, and optionally a newer launcher.
/// </summary>
public sealed class ChannelInfo
{
	[JsonPropertyName("version")]
	public string Version { get; set; } = "";

	[JsonPropertyName("manifest")]
	public string Manifest { get; set; } = "";

	[JsonPropertyName("launcher")]
	public LauncherRelease? Launcher { get; set; }
}

/// <summary>
/// A launcher build the channel offers: where it lies in the repository and its SHA-256.
/// </summary>
public sealed class LauncherRelease
{
	[JsonPropertyName("version")]
	public string Version { get; set; } = "";

	[JsonPropertyName("path")]
	public string Path { get; set; } = "";

	[JsonPropertyName("sha256")]
	public string Sha256 { get; set; } = "";
}

/// <summary>
/// The files of one version, each cut into chunks.
/// </summary>
public class Manifest
{
	[JsonPropertyName("version")]
	public string Version { get; set; } = "";

	[JsonPropertyName("files")]
	public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>
/// The installed manifest, kept as state.json: what the files on disk are supposed to be.
/// </summary>
public sealed class LocalState : Manifest;

/// <summary>
/// A game file, relative to the game folder with '/' separators.
/// </summary>
public sealed class ManifestFile
{
	[JsonPropertyName("path")]
	public string Path { get; set; } = "";

	[JsonPropertyName("size")]
	public long Size { get; set; }

	[JsonPropertyName("chunks")]
	public List<ManifestChunk> Chunks { get; set; } = [];
}

/// <summary>
/// A piece of a file in order: the SHA-256 of its plain bytes, their length, and the length
/// of the compressed copy that is downloaded.
/// </summary>
public sealed class ManifestChunk
{
	[JsonPropertyName("hash")]
	public string Hash { get; set; } = "";

	[JsonPropertyName("size")]
	public int Size { get; set; }

	[JsonPropertyName("storedSize")]
	public long StoredSize { get; set; }
}

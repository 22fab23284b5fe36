using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ro3Emu.Patcher;

/// <summary>
/// What a check found: the channel's current version and what is installed.
/// </summary>
public sealed record UpdateCheck(ChannelInfo Channel, LocalState? Installed)
{
	public bool UpdateRequired => Installed != null && Installed.Version != Channel.Version;
}

/// <summary>
/// Brings a game folder to a channel's version chunk by chunk. Only chunks that aren't already
/// in place are downloaded, and downloaded chunks are kept in the meta folder until the update
/// is done, so a cancelled update resumes where it stopped.
/// </summary>
public sealed class Updater(InstallLayout layout, RepositoryClient repository)
{
	string StatePath => Path.Combine(layout.MetaDirectory, "state.json");

	string CacheDirectory => Path.Combine(layout.MetaDirectory, "chunks");

	public async Task<UpdateCheck> CheckAsync(string channel, CancellationToken token) =>
		new(await repository.GetChannelAsync(channel, token), LoadState());

	/// <summary>The installed state, or null when there is none or it can't be read.</summary>
	public LocalState? LoadState()
	{
		if (!File.Exists(StatePath)) return null;
		try { return JsonSerializer.Deserialize<LocalState>(File.ReadAllBytes(StatePath)); }
		catch (JsonException) { return null; }
	}

	/// <summary>The files missing or not of the size the state says; cheap, as nothing is hashed.</summary>
	public List<string> QuickVerify(LocalState state) =>
		state.Files.Where(f => !Matches(f)).Select(f => f.Path).ToList();

	public async Task UpdateAsync(ChannelInfo channel, bool verifyAll, IProgress<UpdateProgress> progress, CancellationToken token)
	{
		var (manifest, raw) = await repository.GetManifestAsync(channel, token);
		var known = LoadState()?.Files.ToDictionary(f => f.Path) ?? [];

		// The state's chunks are trusted for a file that still has the state's size; any other
		// file (a first install, an adopted client, a repair, a file changed behind our back) is
		// hashed on disk.
		var work = new List<(ManifestFile File, List<(ManifestChunk Chunk, long Offset)> Missing)>();
		long verified = 0, toVerify = manifest.Files.Sum(f => f.Size);
		foreach (var file in manifest.Files)
		{
			token.ThrowIfCancellationRequested();
			var trusted = verifyAll || !known.TryGetValue(file.Path, out var was) || !Matches(was) ? null : was;
			work.Add((file, Missing(file, trusted)));
			progress.Report(new(UpdateStage.Verify, verified += file.Size, toVerify, file.Path));
		}

		// Each distinct chunk is downloaded once, and not at all when a paused update already did.
		Directory.CreateDirectory(CacheDirectory);
		var wanted = work.SelectMany(w => w.Missing.Select(m => (w.File.Path, m.Chunk)))
			.DistinctBy(w => w.Chunk.Hash).Where(w => !File.Exists(CachePath(w.Chunk))).ToList();
		long downloaded = 0, toDownload = wanted.Sum(w => w.Chunk.StoredSize);
		progress.Report(new(UpdateStage.Download, 0, toDownload, null));
		foreach (var (path, chunk) in wanted)
		{
			var stored = await repository.TryGetBytesAsync($"chunks/{chunk.Hash}", token)
				?? throw new PatcherException($"The update server is missing a piece of {path}.");
			File.WriteAllBytes(CachePath(chunk), Unpack(stored, chunk, path));
			progress.Report(new(UpdateStage.Download, downloaded += chunk.StoredSize, toDownload, path));
		}

		// Without a state, an apply that is cut short is hashed again next time rather than trusted.
		// The apply itself isn't cancelled: pausing mid-file would leave it half written.
		File.Delete(StatePath);
		long applied = 0, toApply = work.Sum(w => w.Missing.Sum(m => (long)m.Chunk.Size));
		foreach (var (file, missing) in work)
		{
			var path = FullPath(file);
			if (missing.Count == 0 && Matches(file)) continue;   // untouched
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
			{
				foreach (var (chunk, offset) in missing)
				{
					stream.Position = offset;
					stream.Write(File.ReadAllBytes(CachePath(chunk)));
					applied += chunk.Size;
				}
				stream.SetLength(file.Size);
			}
			progress.Report(new(UpdateStage.Apply, applied, toApply, file.Path));
		}
		File.WriteAllBytes(StatePath, raw);
		Directory.Delete(CacheDirectory, true);
	}

	string FullPath(ManifestFile file) => Path.Combine(layout.GameDirectory, file.Path);

	bool Matches(ManifestFile file) =>
		new FileInfo(FullPath(file)) is { Exists: true } info && info.Length == file.Size;

	string CachePath(ManifestChunk chunk) => Path.Combine(CacheDirectory, chunk.Hash);

	/// <summary>
	/// The chunks of a file that aren't at their place on disk: by the trusted state's record
	/// of the file when given, else by hashing the file.
	/// </summary>
	List<(ManifestChunk, long)> Missing(ManifestFile file, ManifestFile? trusted)
	{
		var placed = new HashSet<(long, string)>();
		long offset = 0;
		foreach (var chunk in trusted?.Chunks ?? [])
		{
			placed.Add((offset, chunk.Hash));
			offset += chunk.Size;
		}
		var path = FullPath(file);
		using var disk = trusted == null && File.Exists(path) ? File.OpenRead(path) : null;
		var missing = new List<(ManifestChunk, long)>();
		offset = 0;
		foreach (var chunk in file.Chunks)
		{
			if (!(disk != null ? HashAt(disk, offset, chunk.Size) == chunk.Hash : placed.Contains((offset, chunk.Hash))))
				missing.Add((chunk, offset));
			offset += chunk.Size;
		}
		return missing;
	}

	static string? HashAt(FileStream disk, long offset, int size)
	{
		var buffer = new byte[size];
		disk.Position = offset;
		return disk.ReadAtLeast(buffer, size, false) == size ? Hash(buffer) : null;
	}

	static string Hash(byte[] plain) => Convert.ToHexStringLower(SHA256.HashData(plain));

	/// <summary>Chunks travel gzip-compressed; a chunk is used only once its plain bytes match its hash.</summary>
	static byte[] Unpack(byte[] stored, ManifestChunk chunk, string path)
	{
		try
		{
			using var gzip = new GZipStream(new MemoryStream(stored), CompressionMode.Decompress);
			using var plain = new MemoryStream();
			gzip.CopyTo(plain);
			var bytes = plain.ToArray();
			if (Hash(bytes) == chunk.Hash) return bytes;
		}
		catch (InvalidDataException) { }
		throw new PatcherException($"A downloaded piece of {path} is damaged. Try again.");
	}
}

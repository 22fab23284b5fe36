/*
 * Runs Updater end to end against a served repository. Each test publishes a source folder holding
 * ro3.exe and data/a.dat with 16-byte chunks. It then runs CheckAsync followed by UpdateAsync into
 * a temporary install layout and records every progress report. The byte total of the last
 * Download report is compared with the summed StoredSize of chosen manifest chunks, which shows
 * exactly which chunks were fetched. LoadState returning null after a cancelled or failed run
 * shows that the install state is only present after a run completes.
 */
using System.IO.Compression;
using Ro3Emu.Patcher;
using Ro3Emu.Stubs;

namespace Ro3Emu.Tests;

/// <summary>
/// Check, install, adopt, update, repair and resume through Updater, as the controller calls
/// it, against the repository stand-in with 16-byte chunks.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
	/// <summary>
	/// Chunk 0 "0123456789abcdef" and chunk 1 "0123456789ABCDEF" differ only in letter case, and
	/// chunk 2 is "0123".
	/// </summary>
	const string Exe = "0123456789abcdef0123456789ABCDEF0123";   // chunks of 16, 16 and 4 bytes
	readonly ServedRepository _repo = new();
	readonly string _source = Temp.Folder();
	readonly InstallLayout _layout = new(Path.Combine(Temp.Folder(), "Client"));
	readonly List<UpdateProgress> _reports = [];

	/// <summary>
	/// Every call overwrites the same source folder. a.dat keeps its default text across versions
	/// unless data is given.
	/// </summary>
	void Publish(string version, string exe, string data = "data file, v1")
	{
		Directory.CreateDirectory(Path.Combine(_source, "data"));
		File.WriteAllText(Path.Combine(_source, "ro3.exe"), exe);
		File.WriteAllText(Path.Combine(_source, "data", "a.dat"), data);
		// The final argument sets the chunk size to 16 bytes.
		Repository.Publish(_source, _repo.Folder, "test", version, [], 16);
	}

	/// <summary>
	/// A fresh Updater is made for each call, so anything carried between calls has to come from
	/// the install folders.
	/// </summary>
	Updater Updater() => new(_layout, _repo.Client);

	/// <summary>Runs an update and answers how many stored bytes it downloaded.</summary>
	async Task<long> UpdateAsync(bool verifyAll = false, Action<UpdateProgress>? each = null, CancellationToken token = default)
	{
		_reports.Clear();
		var check = await Updater().CheckAsync("test", token);
		await Updater().UpdateAsync(check.Channel, verifyAll, new Recorder(_reports, each), token);
		// Last throws if the run made no Download report.
		return _reports.Last(r => r.Stage == UpdateStage.Download).BytesTotal;
	}

	async Task<long> StoredSizeAsync(string path, params int[] chunks)
	{
		var (manifest, _) = await _repo.Client.GetManifestAsync(await _repo.Client.GetChannelAsync("test", default), default);
		// Single requires exactly one manifest entry with that path, and the chunk indices select
		// which StoredSize values are summed.
		return chunks.Sum(i => manifest.Files.Single(f => f.Path == path).Chunks[i].StoredSize);
	}

	string Installed(string path) => File.ReadAllText(Path.Combine(_layout.GameDirectory, path));

	[Fact]
	public async Task CheckTellsWhatIsInstalledAndWhetherTheChannelMovedOn()
	{
		Publish("1", Exe);
		var before = await Updater().CheckAsync("test", default);
		Assert.Equal("1", before.Channel.Version);
		Assert.Null(before.Installed);
		await UpdateAsync();
		Publish("2", Exe + "!");
		var after = await Updater().CheckAsync("test", default);
		Assert.Equal("1", after.Installed?.Version);
		Assert.True(after.UpdateRequired);
	}

	[Fact]
	public async Task InstallDownloadsEveryDistinctChunkOnceAndWritesTheState()
	{
		Publish("1", Exe, Exe);
		// a.dat has the same content as ro3.exe, so only ro3.exe's three chunks count; identical
		// chunks are downloaded once.
		Assert.Equal(await StoredSizeAsync("ro3.exe", 0, 1, 2), await UpdateAsync());
		Assert.Equal(Exe, Installed("ro3.exe"));
		Assert.Equal(Exe, Installed("data/a.dat"));
		Assert.True(File.Exists(Path.Combine(_layout.MetaDirectory, "state.json")));
		Assert.Empty(Updater().QuickVerify(Updater().LoadState()!));
	}

	[Fact]
	public async Task AnAdoptedClientDownloadsOnlyTheChunksThatDiffer()
	{
		Publish("1", Exe);
		Directory.CreateDirectory(Path.Combine(_layout.GameDirectory, "data"));
		// Only chunk 1 contains "ABC", so the adopted exe needs just that chunk.
		File.WriteAllText(Path.Combine(_layout.GameDirectory, "ro3.exe"), Exe.Replace("ABC", "xyz"));
		// The copied a.dat matches the published file and adds nothing to the download.
		File.Copy(Path.Combine(_source, "data", "a.dat"), Path.Combine(_layout.GameDirectory, "data", "a.dat"));
		Assert.Equal(await StoredSizeAsync("ro3.exe", 1), await UpdateAsync());
		Assert.Equal(Exe, Installed("ro3.exe"));
		Assert.Equal("1", Updater().LoadState()?.Version);
	}

	[Fact]
	public async Task AnUpdateDownloadsOnlyChangedChunksAndLeavesOtherFilesAlone()
	{
		Publish("1", Exe);
		await UpdateAsync();
		var data = Path.Combine(_layout.GameDirectory, "data", "a.dat");
		// The old timestamp proves that the update does not rewrite the unchanged a.dat.
		File.SetLastWriteTimeUtc(data, new DateTime(2020, 1, 1));
		// Chunk 0 is kept, chunk 1 is replaced, and chunk 2 grows from "0123" to "0123more", so
		// chunks 1 and 2 are downloaded.
		Publish("2", Exe[..16] + "changed chunk!!!" + Exe[32..] + "more");
		Assert.Equal(await StoredSizeAsync("ro3.exe", 1, 2), await UpdateAsync());
		Assert.Equal(Exe[..16] + "changed chunk!!!" + Exe[32..] + "more", Installed("ro3.exe"));
		Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(data));
	}

	[Fact]
	public async Task QuickVerifyFindsChangedSizesAndAFullVerifyRepairsEverything()
	{
		Publish("1", Exe);
		await UpdateAsync();
		File.WriteAllText(Path.Combine(_layout.GameDirectory, "data", "a.dat"), "cut");
		File.WriteAllText(Path.Combine(_layout.GameDirectory, "ro3.exe"), Exe.ToUpperInvariant());
		// a.dat shrinks from 13 to 3 bytes and is flagged. The uppercased exe keeps its 36 bytes,
		// so only a full verify catches it.
		Assert.Equal(["data/a.dat"], Updater().QuickVerify(Updater().LoadState()!));
		await UpdateAsync(verifyAll: true);
		Assert.Equal(Exe, Installed("ro3.exe"));
		Assert.Equal("data file, v1", Installed("data/a.dat"));
	}

	[Fact]
	public async Task APausedUpdateKeepsItsChunksAndResumesWithTheRest()
	{
		Publish("1", Exe);
		using var pause = new CancellationTokenSource();
		// Cancels once the first report with downloaded bytes arrives. ThrowsAny also accepts
		// derived types such as TaskCanceledException.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
			UpdateAsync(each: r => { if (r is { Stage: UpdateStage.Download, BytesDone: > 0 }) pause.Cancel(); }, token: pause.Token));
		var first = _reports.Last(r => r.Stage == UpdateStage.Download).BytesDone;
		Assert.Null(Updater().LoadState());
		var all = await StoredSizeAsync("ro3.exe", 0, 1, 2) + await StoredSizeAsync("data/a.dat", 0);
		// The resumed run fetches only what remains: the three exe chunks plus the one a.dat
		// chunk, minus the bytes already kept.
		Assert.Equal(all - first, await UpdateAsync());
		Assert.Equal(Exe, Installed("ro3.exe"));
	}

	[Fact]
	public async Task ACorruptChunkStopsTheInstallWithAPlayerMessage()
	{
		Publish("1", Exe);
		var chunk = Directory.GetFiles(Path.Combine(_repo.Folder, "chunks"))[0];
		// A valid gzip stream with different content, so it decompresses but does not match what
		// was published.
		using (var gzip = new GZipStream(File.Create(chunk), CompressionLevel.Fastest))
			gzip.Write("not what was published"u8);
		await Assert.ThrowsAsync<PatcherException>(() => UpdateAsync());
		Assert.Null(Updater().LoadState());
	}

	[Fact]
	public async Task AMissingFileIsNullAndAMissingChannelAPlayerMessage()
	{
		// A missing file gives null instead of throwing.
		Assert.Null(await _repo.Client.TryGetBytesAsync("news.json", default));
		var ex = await Assert.ThrowsAsync<PatcherException>(() => Updater().CheckAsync("nope", default));
		Assert.Contains("nope", ex.Message);
	}

	public void Dispose() => _repo.Dispose();

	/// <summary>Every report, in order, unlike the page's throttled progress.</summary>
	sealed class Recorder(List<UpdateProgress> seen, Action<UpdateProgress>? each) : IProgress<UpdateProgress>
	{
		/// <summary>
		/// The each callback runs right after the report is stored, so a test can act in the middle
		/// of a run, for example by cancelling.
		/// </summary>
		public void Report(UpdateProgress value)
		{
			seen.Add(value);
			each?.Invoke(value);
		}
	}
}

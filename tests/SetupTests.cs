/*
 * Tests the launcher's self-update, game start and desktop shortcuts. PublishRelease writes an
 * "old build" exe into a temporary folder and publishes a "new build" as launcher release 2.0.0 on
 * channel "test" of a served repository. The update tests read that release back through the
 * repository client and hand it to SelfUpdate.ApplyAsync. GameFolder copies the game client from
 * the test output, with or without its data file, for GameStarter.StartAsync. The shortcut test
 * points HOME at an empty folder.
 */
using Ro3Emu.Setup;
using Ro3Emu.Stubs;

namespace Ro3Emu.Tests;

/// <summary>
/// Launcher self-update, game start and shortcuts.
/// </summary>
public sealed class SetupTests
{
	/// <summary>The launcher "exe" in a temporary folder, and a release 2.0.0 published beside a served repository.</summary>
	static (string Exe, ServedRepository Repo) PublishRelease()
	{
		// The file texts "old build" and "new build" let the tests tell which build ends up at the
		// exe path.
		var exe = Temp.File("old build", "Launcher.exe");
		var repo = new ServedRepository();
		Repository.PublishLauncher(Temp.File("new build", "Launcher.exe"), repo.Folder, "test", "2.0.0");
		return (exe, repo);
	}

	/// <summary>
	/// "1.10.0" is newer than "1.9.0" only if the parts compare as numbers, since as strings "1.10"
	/// sorts before "1.9". Equal versions are not newer, and a non-numeric "newest" is not newer
	/// either.
	/// </summary>
	[Theory]
	[InlineData("1.10.0", "1.9.0", true)]
	[InlineData("1.0.0", "1.0.0", false)]
	[InlineData("newest", "1.0.0", false)]
	public void VersionsCompareAsNumbers(string candidate, string current, bool newer) =>
		Assert.Equal(newer, SelfUpdate.IsNewer(candidate, current));

	[Fact]
	public async Task AVerifiedReleaseReplacesTheExeAndKeepsTheOldOne()
	{
		var (exe, repo) = PublishRelease();
		using (repo)
		{
			var release = (await repo.Client.GetChannelAsync("test", default)).Launcher!;
			// The current version "1.0.0" is below the published 2.0.0, so an update is due.
			Assert.True(await SelfUpdate.ApplyAsync(repo.Client, release, "1.0.0", exe, default));
		}
		Assert.Equal("new build", File.ReadAllText(exe));
		// The replaced build is kept beside the exe with the current version in its extension, so
		// Launcher.exe is backed up as Launcher.1.0.0.exe.
		Assert.Equal("old build", File.ReadAllText(Path.ChangeExtension(exe, "1.0.0.exe")));
	}

	[Fact]
	public async Task AReleaseThatDoesNotMatchItsHashLeavesTheExeAlone()
	{
		var (exe, repo) = PublishRelease();
		using (repo)
		{
			var release = (await repo.Client.GetChannelAsync("test", default)).Launcher!;
			// The served file is overwritten after the channel was read, so the downloaded bytes
			// no longer match the release.
			File.WriteAllText(Path.Combine(repo.Folder, release.Path), "tampered");
			Assert.False(await SelfUpdate.ApplyAsync(repo.Client, release, "1.0.0", exe, default));
		}
		// The folder must hold only Launcher.exe afterwards, so a rejected release leaves neither
		// a backup nor a download behind.
		Assert.Equal(["Launcher.exe"], Directory.GetFiles(Path.GetDirectoryName(exe)!).Select(Path.GetFileName));
		Assert.Equal("old build", File.ReadAllText(exe));
	}

	/// <summary>A copy of the game client stand-in, with its run bit set as the README says.</summary>
	static string GameFolder(bool withData)
	{
		var folder = Temp.Folder();
		var stub = Path.Combine(AppContext.BaseDirectory, "game");
		File.Copy(Path.Combine(stub, "ro3.exe"), Path.Combine(folder, "ro3.exe"));
		// Off Windows, the copy is given a mode with the execute bits set so that it can be
		// started as a process.
		if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(folder, "ro3.exe"), (UnixFileMode)0b111_101_101);
		// Without ro3.dat the client exits at once with code 1, which the failure test relies on.
		if (withData) File.Copy(Path.Combine(stub, "ro3.dat"), Path.Combine(folder, "ro3.dat"));
		return folder;
	}

	[Fact]
	public async Task TheGameStartsFromItsFolderAndKeepsRunning()
	{
		var (game, failure) = await GameStarter.StartAsync(GameFolder(withData: true));
		Assert.Null(failure);
		Assert.False(game!.HasExited);
		game.Kill();
		game.Dispose();
	}

	[Fact]
	public async Task AMissingClientOrOneThatClosesAtOnceIsAFailure()
	{
		// An empty folder yields no process and a message naming the missing client.
		Assert.Equal((null, "ro3.exe is missing"), await GameStarter.StartAsync(Temp.Folder()));
		var (game, failure) = await GameStarter.StartAsync(GameFolder(withData: false));
		Assert.Null(game);
		Assert.Equal("ro3.exe closed at once (exit code 1)", failure);
	}

	[Fact]
	public void ShortcutsAreWrittenAndAMissingFolderIsReported()
	{
		var home = Temp.Folder();
		// With HOME pointing at an empty folder there is no Desktop yet, so the first call reports
		// that and writes nothing.
		Environment.SetEnvironmentVariable("HOME", home);
		Assert.Equal(["There is no desktop folder here."], Shortcuts.Create("/opt/ro3/Launcher.exe", "Chronicles", true, false));
		Directory.CreateDirectory(Path.Combine(home, "Desktop"));
		Assert.Empty(Shortcuts.Create("/opt/ro3/Launcher.exe", "Chronicles", true, false));
		// The shortcut is a .url file named after the title, and its URL is the exe path as a file
		// URI.
		Assert.Contains("URL=file:///opt/ro3/Launcher.exe", File.ReadAllText(Path.Combine(home, "Desktop", "Chronicles.url")));
	}
}

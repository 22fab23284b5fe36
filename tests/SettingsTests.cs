/*
 * Checks where UserSettings for a repository URL are read from and saved to: the file key derived
 * from the URL, the order in which candidate files in the settings folder are tried, and that
 * saving writes the repository's own file.
 */
using Ro3Emu.Launcher;

namespace Ro3Emu.Tests;

/// <summary>
/// Per-repository user settings: which file they are read from and where they are saved.
/// </summary>
public sealed class SettingsTests
{
	/// <summary>ApplicationData's settings folder, in a fresh temporary config home.</summary>
	static string SettingsFolder()
	{
		var home = Temp.Folder();
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
		return Directory.CreateDirectory(Path.Combine(home, "RO3Emu")).FullName;
	}

	static void Write(string folder, string name, string? clientDirectory, DateTime written)
	{
		var path = Path.Combine(folder, name);
		// Serializing the value yields a quoted JSON literal with backslashes escaped, so Windows
		// paths and null both make valid JSON.
		File.WriteAllText(path, $$"""{"clientDirectory": {{System.Text.Json.JsonSerializer.Serialize(clientDirectory)}}}""");
		// The write time is set after writing, since writing would reset it; the sibling test
		// ranks files by it.
		File.SetLastWriteTimeUtc(path, written);
	}

	/// <summary>
	/// Rows: host lower-cased, port 8790 kept, path segments joined by '_', trailing slash dropped;
	/// in a non-URL, spaces become '_' and the '!' disappears.
	/// </summary>
	[Theory]
	[InlineData("http://localhost:8790/", "localhost_8790")]
	[InlineData("https://Updates.Example/ro3/live/", "updates.example_ro3_live")]
	[InlineData("not a url!", "not_a_url")]
	public void TheFileKeyIsTheLowercasedHostPortAndPath(string url, string key) =>
		Assert.Equal(key, UserSettings.FileKey(url));

	[Fact]
	public void OwnFileComesFirstThenTheLegacyFile()
	{
		var folder = SettingsFolder();
		Write(folder, "launcher-settings.json", "legacy", DateTime.UtcNow);
		// Only the legacy file exists here, so its value is read; once the repository's own file
		// exists, that file wins.
		Assert.Equal("legacy", UserSettings.ForRepository("http://a.example/").ClientDirectory);
		Write(folder, "launcher-settings-a.example.json", "own", DateTime.UtcNow);
		Assert.Equal("own", UserSettings.ForRepository("http://a.example/").ClientDirectory);
	}

	[Fact]
	public void ElseTheNewestSiblingWhoseClientFolderExists()
	{
		var folder = SettingsFolder();
		var kept = Temp.Folder();
		// Gone is newest but names a deleted folder, so it is passed over; old beats older by
		// write time.
		Write(folder, "launcher-settings-old.json", kept, DateTime.UtcNow.AddDays(-2));
		Write(folder, "launcher-settings-gone.json", Path.Combine(kept, "deleted"), DateTime.UtcNow);
		Write(folder, "launcher-settings-older.json", Temp.Folder(), DateTime.UtcNow.AddDays(-3));
		Assert.Equal(kept, UserSettings.ForRepository("http://b.example/").ClientDirectory);
	}

	[Fact]
	public void SavingWritesItsOwnFileEvenWhenReadFromAnother()
	{
		var folder = SettingsFolder();
		Write(folder, "launcher-settings.json", "legacy", DateTime.UtcNow);
		// Read from the legacy file, yet Save writes launcher-settings-c.example_8080.json and
		// leaves the legacy file without the flag.
		var settings = UserSettings.ForRepository("http://c.example:8080/");
		settings.ShortcutsAsked = true;
		settings.Save();
		Assert.Contains("\"shortcutsAsked\":true", File.ReadAllText(Path.Combine(folder, "launcher-settings-c.example_8080.json")));
		Assert.DoesNotContain("shortcutsAsked\":true", File.ReadAllText(Path.Combine(folder, "launcher-settings.json")));
	}
}

/*
 * Checks how LauncherConfig.Load chooses between a file at the given path and built-in defaults,
 * that a hand-edited file with comments and trailing commas still loads, how mode and repository
 * URL fall back when blank, and which panel addresses PanelLink accepts.
 */
using Ro3Emu.Launcher;

namespace Ro3Emu.Tests;

/// <summary>
/// launcher.json beside the exe over the embedded one, and the config's fallbacks.
/// </summary>
public sealed class ConfigTests
{
	[Fact]
	public void WithoutAFileBesideTheExeTheEmbeddedDefaultsWork()
	{
		// A fresh GUID name under the temp folder doesn't exist, so Load falls back to defaults
		// whose repository is port 8790 on localhost.
		var config = LauncherConfig.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
		Assert.Equal("http://localhost:8790/", config.Repository);
		Assert.False(string.IsNullOrEmpty(config.Server));
	}

	[Fact]
	public void AFileBesideTheExeWinsAndMayHoldCommentsAndTrailingCommas()
	{
		var path = Temp.File("""
			{
				// a hand-edited file
				"repository": "https://updates.example/",
				"links": [{ "label": "Site" },],
			}
			""");
		var config = LauncherConfig.Load(path);
		Assert.Equal("https://updates.example/", config.RepositoryUrl);
		Assert.False(config.IsRo3EmuMode);
		// A link given without a url is kept with an empty Url rather than dropped.
		Assert.Equal("", Assert.Single(config.Links).Url);
	}

	[Fact]
	public void AMalformedFileGivesTheBuiltInDefaults()
	{
		var config = LauncherConfig.Load(Temp.File("{ \"repository\": "));
		// A file that fails to parse gives a null Repository and the test channel, unlike a
		// missing file, which gives the localhost repository.
		Assert.Null(config.Repository);
		Assert.Equal("test", config.Channel);
	}

	[Theory]
	[InlineData(null, "  ", true)]
	[InlineData(null, "https://r.example/", false)]
	[InlineData("RO3EMU", "https://r.example/", true)]
	[InlineData("patcher", null, false)]
	public void ModeFollowsTheRepositoryUnlessSetExplicitly(string? mode, string? repository, bool ro3emu)
	{
		// An explicit mode wins either way: RO3EMU with a repository set, patcher with none; only
		// a blank repository switches the mode on its own.
		var config = new LauncherConfig { Mode = mode, Repository = repository };
		Assert.Equal(ro3emu, config.IsRo3EmuMode);
		Assert.Equal(string.IsNullOrWhiteSpace(repository) ? "http://localhost:8790/" : repository, config.RepositoryUrl);
	}

	/// <summary>
	/// Surrounding spaces are trimmed; ftp and a bare host without a scheme give null.
	/// </summary>
	[Theory]
	[InlineData(" https://panel.example/account ", "https://panel.example/account")]
	[InlineData("ftp://panel.example/", null)]
	[InlineData("panel.example", null)]
	[InlineData(null, null)]
	public void OnlyAbsoluteWebAddressesMakeAPanelLink(string? configured, string? expected) =>
		Assert.Equal(expected, PanelLink.Configured(configured));
}

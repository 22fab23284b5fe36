/*
 * One labelled link from the launcher config, with a URL and an optional icon.
 */
using System.Text.Json.Serialization;

namespace Ro3Emu.Launcher;

public sealed class LauncherLink
{
	[JsonPropertyName("label")]
	public string Label { get; set; } = "";

	[JsonPropertyName("url")]
	public string Url { get; set; } = "";

	[JsonPropertyName("icon")]
	public string? Icon { get; set; }
}

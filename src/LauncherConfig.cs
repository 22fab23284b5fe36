/*
 * Reads the launcher's settings from JSON into properties with defaults and derives the mode and
 * repository URL from them. Load tries the file at the given path first, then an embedded
 * launcher.json resource, and falls back to defaults.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ro3Emu.Launcher;

/// <summary>
/// The launcher's own settings.
/// </summary>
public sealed class LauncherConfig
{
	/// <summary>
	/// Lets config files contain comments and trailing commas.
	/// </summary>
	static readonly JsonSerializerOptions Options = new()
	{
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	[JsonPropertyName("mode")]
	public string? Mode { get; set; }

	[JsonPropertyName("repository")]
	public string? Repository { get; set; }

	[JsonPropertyName("server")]
	public string? Server { get; set; }

	[JsonPropertyName("hero")]
	public string? Hero { get; set; }

	[JsonPropertyName("panelUrl")]
	public string? PanelUrl { get; set; }

	[JsonPropertyName("channel")]
	public string Channel { get; set; } = "test";

	[JsonPropertyName("serverName")]
	public string ServerName { get; set; } = "Chronicles";

	[JsonPropertyName("links")]
	public List<LauncherLink> Links { get; set; } = [];

	/// <summary>
	/// With no mode set, ro3emu mode is chosen only when the repository is blank, so mode null and
	/// repository "" gives true. A set mode is compared case-insensitively with "ro3emu".
	/// </summary>
	[JsonIgnore]
	public bool IsRo3EmuMode => Mode is null
		? string.IsNullOrWhiteSpace(Repository)
		: string.Equals(Mode, "ro3emu", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A blank or missing repository falls back to a local address.
	/// </summary>
	[JsonIgnore]
	public string RepositoryUrl =>
		string.IsNullOrWhiteSpace(Repository) ? "http://localhost:8790/" : Repository;

	/// <summary>Prefers an external <c>launcher.json</c> beside the exe.
	/// Otherwise falls back to the embedded default. A file that can't be
	/// parsed gives the built-in defaults.</summary>
	public static LauncherConfig Load(string besideExe)
	{
		// Only JsonException is caught, so file read errors reach the caller.
		try
		{
			if (File.Exists(besideExe))
				return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(besideExe), Options) ?? new();
			using var stream = typeof(LauncherConfig).Assembly
				.GetManifestResourceStream("launcher.json");
			// A missing resource, or JSON that is null, yields defaults.
			return stream is null ? new() : JsonSerializer.Deserialize<LauncherConfig>(stream, Options) ?? new();
		}
		catch (JsonException)
		{
			return new();
		}
	}
}

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ro3Emu.Launcher;

/// <summary>
/// Per-user launcher settings, remembered between launches.
/// </summary>
public sealed class UserSettings
{
	/// <summary>
	/// App settings never borrow from legacy or sibling files.
	/// </summary>
	public static UserSettings ForApp() => Load(Path.Combine(Folder, "launcher-settings-ro3emu.json"), false);

	/// <summary>
	/// One per repository, keyed by its URL.
	/// </summary>
	public static UserSettings ForRepository(string repositoryUrl) =>
		Load(Path.Combine(Folder, "launcher-settings-" + FileKey(repositoryUrl) + ".json"), true);

	/// <summary>The URL's host, port and path, lowercased, with anything but
	/// letters, digits, '-' and '.' underscored, and '_' and '.' trimmed from
	/// each end.</summary>
	internal static string FileKey(string repositoryUrl) =>
		new string((Uri.TryCreate(repositoryUrl, UriKind.Absolute, out var uri)
			? uri.Host + (uri.IsDefaultPort ? "" : "_" + uri.Port) + uri.AbsolutePath
			: repositoryUrl)
			.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? char.ToLowerInvariant(c) : '_')
			.ToArray()).Trim('_', '.');

	static UserSettings Load(string path, bool legacy)
	{
		try
		{
			// Order: own file, then the legacy shared file, then the newest sibling with an
			// existing client folder. The last two apply only to per-repository settings.
			var source = File.Exists(path) ? path
				: legacy && File.Exists(LegacyPath) ? LegacyPath
				: legacy ? FindSiblingWithGame(path)
				: null;
			// A file holding JSON null gives fresh settings.
			var settings = source is null
				? new UserSettings()
				: JsonSerializer.Deserialize<UserSettings>(File.ReadAllBytes(source)) ?? new UserSettings();
			// Write back to its own file, even when read from another.
			settings._path = path;
			return settings;
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			// Not worth a warning - it's only settings.
			var settings = new UserSettings();
			settings._path = path;
			return settings;
		}
	}

	/// <summary>
	/// Among the other settings files, the most recently written one whose
	/// client directory still exists.
	/// </summary>
	static string? FindSiblingWithGame(string ownPath)
	{
		if (!Directory.Exists(Folder)) return null;
		string? best = null;
		var bestWrite = default(DateTime);
		foreach (var file in Directory.EnumerateFiles(Folder, "launcher-settings-*.json"))
		{
			// Own and legacy files were already checked; the comparison ignores case, as Windows
			// paths do.
			if (string.Equals(file, ownPath, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(file, LegacyPath, StringComparison.OrdinalIgnoreCase))
				continue;
			try
			{
				// Unreadable or malformed files are skipped by the catch below.
				var dir = JsonSerializer.Deserialize<UserSettings>(File.ReadAllBytes(file))?.ClientDirectory;
				// Skips entries without a client folder or whose folder no longer exists.
				if (dir is not { Length: > 0 } || !Directory.Exists(dir)) continue;
				var write = File.GetLastWriteTimeUtc(file);
				// Strict comparison keeps the first file found when write times are equal.
				if (best is null || write > bestWrite) { best = file; bestWrite = write; }
			}
			catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
		}
		return best;
	}

	public void Save()
	{
		try
		{
			// The folder may not exist yet on the first save.
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, JsonSerializer.Serialize(this));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Saving is a convenience; not worth interrupting for.
		}
	}

	static string Folder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RO3Emu");

	static string LegacyPath => Path.Combine(Folder, "launcher-settings.json");

	[JsonIgnore]
	string _path = "";

	[JsonPropertyName("clientDirectory")]
	public string? ClientDirectory { get; set; }

	[JsonPropertyName("shortcutsAsked")]
	public bool ShortcutsAsked { get; set; }

	[JsonPropertyName("notesSeenVersion")]
	public string? NotesSeenVersion { get; set; }

	[JsonPropertyName("ownedDirectory")]
	public string? OwnedDirectory { get; set; }

	[JsonPropertyName("appNotesSeenVersion")]
	public string? AppNotesSeenVersion { get; set; }
}

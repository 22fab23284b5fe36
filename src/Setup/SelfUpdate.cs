using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Ro3Emu.Patcher;

namespace Ro3Emu.Setup;

/// <summary>
/// Replaces the launcher's exe with a newer release from the repository, and starts it.
/// </summary>
public static class SelfUpdate
{
	/// <summary>Compared as versions, so "1.10.0" is newer than "1.9.0"; an unreadable one never is.</summary>
	public static bool IsNewer(string candidate, string current) =>
		Version.TryParse(candidate, out var c) && Version.TryParse(current, out var v) && c > v;

	/// <summary>
	/// Downloads the release and, only once it matches its hash, swaps it in for the exe,
	/// keeping the replaced one beside it under its version. False leaves the exe as it was.
	/// </summary>
	public static async Task<bool> ApplyAsync(RepositoryClient repository, LauncherRelease release, string currentVersion, string exePath, CancellationToken token)
	{
		byte[]? bytes;
		try
		{
			bytes = await repository.TryGetBytesAsync(release.Path, token);
		}
		catch (Exception ex) when (ex is PatcherException or HttpRequestException or TaskCanceledException)
		{
			return false;
		}
		if (bytes == null || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), release.Sha256, StringComparison.OrdinalIgnoreCase))
			return false;

		// A running exe can be renamed but not overwritten, so it moves aside first.
		var kept = Path.ChangeExtension(exePath, currentVersion + Path.GetExtension(exePath));
		var fresh = exePath + ".new";
		try
		{
			File.WriteAllBytes(fresh, bytes);
			File.Move(exePath, kept, true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			File.Delete(fresh);
			return false;
		}
		File.Move(fresh, exePath);
		return true;
	}

	public static void Restart(string exePath, string arguments) =>
		Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false })?.Dispose();
}

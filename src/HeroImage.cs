using System.Net.Http;
using Ro3Emu.Patcher;

namespace Ro3Emu.Launcher;

/// <summary>
/// The promo picture named by the config's <c>hero</c>: a file of that name beside the exe,
/// else the repository's.
/// </summary>
public sealed class HeroImage(byte[] bytes)
{
	public byte[] Bytes { get; } = bytes;

	/// <summary>None when nothing is configured or found; a repository that can't be reached gives none too.</summary>
	public static async Task<HeroImage?> LoadAsync(LauncherConfig config, string exeFolder, RepositoryClient repository, CancellationToken token)
	{
		if (string.IsNullOrWhiteSpace(config.Hero)) return null;
		var local = Path.Combine(exeFolder, config.Hero);
		if (File.Exists(local)) return new HeroImage(await File.ReadAllBytesAsync(local, token));
		try
		{
			return await repository.TryGetBytesAsync(config.Hero, token) is { } bytes ? new HeroImage(bytes) : null;
		}
		catch (Exception ex) when (ex is PatcherException or HttpRequestException)
		{
			return null;
		}
	}
}

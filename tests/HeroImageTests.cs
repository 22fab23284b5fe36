using Ro3Emu.Launcher;
using Ro3Emu.Patcher;

namespace Ro3Emu.Tests;

/// <summary>
/// The hero picture: beside the exe, from the repository, or none.
/// </summary>
public sealed class HeroImageTests
{
	static readonly LauncherConfig Config = new() { Hero = "art/hero.png" };

	[Fact]
	public async Task TheRepositoryServesThePictureTheConfigNames()
	{
		using var repo = new ServedRepository();
		Directory.CreateDirectory(Path.Combine(repo.Folder, "art"));
		File.WriteAllBytes(Path.Combine(repo.Folder, "art", "hero.png"), [1, 2, 3]);
		var hero = await HeroImage.LoadAsync(Config, Temp.Folder(), repo.Client, default);
		Assert.Equal([1, 2, 3], hero?.Bytes);
	}

	[Fact]
	public async Task AnUnreachableRepositoryOrNoneConfiguredGivesNoPicture()
	{
		// Port 9 (discard) has nothing listening on loopback, so the connection is refused.
		var unreachable = new RepositoryClient(new Uri("http://127.0.0.1:9/"));
		Assert.Null(await HeroImage.LoadAsync(Config, Temp.Folder(), unreachable, default));
		Assert.Null(await HeroImage.LoadAsync(new LauncherConfig(), Temp.Folder(), unreachable, default));
	}
}

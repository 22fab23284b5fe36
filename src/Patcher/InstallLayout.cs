namespace Ro3Emu.Patcher;

/// <summary>
/// Where a game install lives: the game folder, and inside it the launcher's own folder with
/// state.json and the download cache.
/// </summary>
public sealed class InstallLayout(string gameDirectory)
{
	public string GameDirectory { get; } = gameDirectory;

	public string MetaDirectory => Path.Combine(GameDirectory, ".launcher");
}

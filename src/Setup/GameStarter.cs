using System.ComponentModel;
using System.Diagnostics;

namespace Ro3Emu.Setup;

/// <summary>
/// Starts the game client, ro3.exe, from the game folder.
/// </summary>
public static class GameStarter
{
	/// <summary>
	/// The running game, or why it didn't start: missing, refused by the system, or closed at once.
	/// </summary>
	public static async Task<(Process? Game, string? Failure)> StartAsync(string gameDirectory)
	{
		var exe = Path.Combine(gameDirectory, "ro3.exe");
		if (!File.Exists(exe)) return (null, "ro3.exe is missing");
		Process game;
		try
		{
			// The client finds its data files relative to its working directory.
			game = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = gameDirectory, UseShellExecute = false })!;
		}
		catch (Win32Exception ex)
		{
			return (null, $"ro3.exe could not be started ({ex.Message})");
		}
		// A client that finds its files broken quits straight away; give it a moment to do so.
		await Task.WhenAny(game.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(2)));
		if (!game.HasExited) return (game, null);
		var code = game.ExitCode;
		game.Dispose();
		return (null, $"ro3.exe closed at once (exit code {code})");
	}
}

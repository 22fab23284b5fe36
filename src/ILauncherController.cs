using System.Text.Json;

namespace Ro3Emu.Launcher;

/// <summary>
/// What the window asks of the controller: page commands, the hero picture, and disposal on close.
/// </summary>
public interface ILauncherController : IDisposable
{
	Task HandleAsync(string cmd, JsonElement message);

	HeroImage? Hero { get; }
}

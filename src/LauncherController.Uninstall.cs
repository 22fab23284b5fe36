namespace Ro3Emu.Launcher;

/// <summary>
/// Uninstalling: removes a game folder the launcher created itself.
/// </summary>
public sealed partial class LauncherController
{
    private async Task UninstallAsync()
    {
        // Never while files are being written or the game runs from the folder.
        if (_work != null || _phase == "running" || IsGameRunning() || !CanUninstall()) return;
        try
        {
            await Task.Run(() => Directory.Delete(_layout.GameDirectory, true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PostState("error", $"The game folder could not be deleted: {ex.Message}");
            return;
        }
        _settings.OwnedDirectory = null;
        _settings.Save();
        _installed = null;
        // The check reposts the settings, so canUninstall turns false on the page.
        await CheckAsync();
    }
}

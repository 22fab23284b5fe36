using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Ro3Emu.Patcher;
using Ro3Emu.Setup;

namespace Ro3Emu.Launcher;

/// <summary>
/// The launcher's brain. The web page renders the text (in its own language)
/// and calls back into HandleAsync; this class
/// orchestrates everything and reports back as small JSON messages.
///
/// States the page shows, roughly in order:
///   checking -> (update | repair | ready | install | offline) -> updating ->
///   launching -> running.
/// `post` is the only way out, so the controller has no knowledge of WebView2.
/// </summary>
public sealed partial class LauncherController : ILauncherController, IDisposable
{
    private readonly LauncherConfig _config;
    /// <summary>
    /// Only the status ping uses this client, so an unreachable server marks the card offline after
    /// 5 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string _exePath;
    private readonly Action<object> _post;
    private readonly Func<string, string?> _pickFolder;
    private readonly Action<bool> _gameRunningChanged;
    private readonly UserSettings _settings;
    /// <summary>
    /// Three parts, e.g. "1.4.2". SelfUpdate compares this with the channel's launcher version.
    /// </summary>
    private readonly string _version = typeof(LauncherController).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    private readonly CancellationTokenSource _life = new();
    private readonly RepositoryClient _repo;

    private const int MaxConcurrentClients = 2;

    private InstallLayout _layout;
    private ChannelInfo? _channel;
    private LocalState? _installed;
    private CancellationTokenSource? _work;
    private Process? _game;
    private string _phase = "checking";
    private bool _started;

    public LauncherController(LauncherConfig config, string exePath, Action<object> post, Func<string, string?> pickFolder, Action<bool> gameRunningChanged)
    {
        _config = config;
        _exePath = exePath;
        _post = post;
        _pickFolder = pickFolder;
        _gameRunningChanged = gameRunningChanged;
        _settings = UserSettings.ForRepository(config.RepositoryUrl);
        _repo = new RepositoryClient(new Uri(config.RepositoryUrl));
        _layout = new InstallLayout(
            _settings.ClientDirectory ?? Path.Combine(Path.GetDirectoryName(exePath)!, "Client"));
    }

    /// <summary>The promo picture, or none. Read back off thread when the page asks.</summary>
    public HeroImage? Hero { get; private set; }

    public async Task HandleAsync(string cmd, JsonElement message)
    {
        switch (cmd)
        {
            case "ready":
                await OnPageReadyAsync();
                break;
            case "primary":
                // Ignored while an update is in progress; "pause" is the only way to stop it.
                if (_work != null) break;
                if (_phase == "ready") await PlayAsync();
                else if (_phase is "install" or "update" or "repair") await UpdateAsync(verifyAll: _phase == "repair");
                else if (_phase is "offline" or "error") await CheckAsync();
                break;
            case "repair":
                // Blocked while the game runs, since files in use could not be replaced.
                if (_work == null && _phase != "running") await UpdateAsync(verifyAll: true);
                break;
            case "pause":
                _work?.Cancel();
                break;
            case "panel":
                if (PanelUrl() is { } p) MainWindow.OpenExternal(p);
                break;
            case "changeDir":
                await ChangeDirectoryAsync();
                break;
            case "openDir":
                if (Directory.Exists(_layout.GameDirectory))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_layout.GameDirectory}\"") { UseShellExecute = true });
                break;
            case "shortcuts":
                CreateShortcuts(Flag(message, "desktop"), Flag(message, "startMenu"));
                break;
            case "uninstall":
                await UninstallAsync();
                break;
        }
    }

    private static bool Flag(JsonElement message, string name) =>
        message.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private async Task OnPageReadyAsync()
    {
        PostSettings();
        // The page can send "ready" again after a reload. The background loops start only once,
        // and a reloaded page just gets the hero picture again.
        if (!_started)
        {
            _started = true;
            _ = PingLoopAsync();
            _ = LoadNewsAsync();
            _ = LoadHeroAsync();
            if (!_settings.ShortcutsAsked) _post(new { type = "shortcuts", state = "ask" });
        }
        else if (Hero != null)
        {
            PostHero();
        }
        // After a reload while the game is running, show "running" instead of checking, since
        // updating is blocked then anyway.
        if (_game is { HasExited: false }) PostState("running");
        else await CheckAsync();
    }

    private void PostSettings()
    {
        // Only ordinary web links are passed on to the page.
        var links = from l in _config.Links
                    where l.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        || l.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    select new { label = l.Label, url = l.Url, icon = l.Icon};
        _post(new
        {
            type = "settings",
            directory = _layout.GameDirectory,
            version = _version,
            server = _config.ServerName,
            links,
            canUninstall = CanUninstall(),
            panel = PanelUrl() is { } p ? new { label = "open", url = p } : null,
        });
    }

    private string? PanelUrl() => PanelLink.Configured(_config.PanelUrl);

    private void PostState(string phase, string? message = null, long? downloadBytes = null)
    {
        // Set before posting, since HandleAsync routes "primary" by this value.
        _phase = phase;
        _post(new
        {
            type = "state",
            phase,
            installed = _installed?.Version,
            available = _channel?.Version,
            message,
            downloadBytes,
        });
    }

    // -- checking and the live server card -----------------------------------

    /// <summary>Server name and player count, refreshed while we're here.</summary>
    private async Task PingLoopAsync()
    {
        if (string.IsNullOrEmpty(_config.Server)) return;
        var server = _config.Server.TrimEnd('/');
        while (!_life.IsCancellationRequested)
        {
            var (online, players) = await PingAsync(server);
            // Re-check after the await so nothing is posted once the controller is disposed.
            if (_life.IsCancellationRequested) return;
            _post(new { type = "server", online, players });
            // Cancellation ends the wait with TaskCanceledException, which ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(30), _life.Token); }
            catch (TaskCanceledException) { break; }
        }
    }

    private async Task<(bool online, int? players)> PingAsync(string server)
    {
        try
        {
            using var response = await _http.GetAsync($"{server}/ro3emu/status", _life.Token);
            // The status endpoint is preferred because it reports the player count. If it fails, a
            // reachable gate-key.pem still counts as online, with the player count unknown.
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(_life.Token));
                // A players value that is null or not a whole number leaves the count unknown.
                int? players = doc.RootElement.TryGetProperty("players", out var p) && p.ValueKind == JsonValueKind.Number
                    && p.TryGetInt32(out var n) ? n : null;
                return (true, players);
            }
            using var key = await _http.GetAsync($"{server}/ro3emu/gate-key.pem", _life.Token);
            return (key.IsSuccessStatusCode, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return (false, null); }
    }

    /// <summary>News blurbs: remote JSON, or the copy bundled in the exe when the channel has none yet.</summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var bytes = await _repo.TryGetBytesAsync("news.json", _life.Token);
            if (bytes == null)
            {
                await using var stream = typeof(LauncherController).Assembly.GetManifestResourceStream("news.json");
                if (stream == null) return;
                using var copy = new MemoryStream();
                await stream.CopyToAsync(copy, _life.Token);
                bytes = copy.ToArray();
            }
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                _post(new { type = "news", items = items.Clone() });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or PatcherException) { }
    }

    private async Task LoadHeroAsync()
    {
        try
        {
            Hero = await HeroImage.LoadAsync(_config, Path.GetDirectoryName(_exePath)!, _repo, _life.Token);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TaskCanceledException) { }
        if (Hero != null) PostHero();
    }

    /// <summary>
    /// The query value is the image's byte length, so a picture of a different size gets a
    /// different URL.
    /// </summary>
    private void PostHero() => _post(new { type = "hero", src = "hero-image?v=" + Hero!.Bytes.Length });

    /// <summary>Installs before the key existed still owe a "what changed?" on their first update.</summary>
    private void RememberInstalledVersion()
    {
        // Runs only once, for an install that has never recorded a seen version. It marks the
        // current version as seen, so notes appear from the next update on.
        if (_settings.NotesSeenVersion != null || _installed == null) return;
        _settings.NotesSeenVersion = _installed.Version;
        _settings.Save();
    }

    private async Task ShowNotesIfNewAsync()
    {
        var version = _installed?.Version;
        if (version == null || version == _settings.NotesSeenVersion) return;

        bool first = _settings.NotesSeenVersion == null;
        _settings.NotesSeenVersion = version;
        _settings.Save();
        // The first version ever recorded shows no notes; only later changes do.
        if (first) return;

        try
        {
            var bytes = await _repo.TryGetBytesAsync($"channels/{_config.Channel}-notes.json", _life.Token);
            if (bytes == null) return;
            using var doc = JsonDocument.Parse(bytes);
            // Notes are looked up under "versions" by exact version string. A missing entry or an
            // empty list shows nothing.
            if (!doc.RootElement.TryGetProperty("versions", out var versions)
                || !versions.TryGetProperty(version, out var notes)
                || notes.ValueKind != JsonValueKind.Array || notes.GetArrayLength() == 0)
                return;
            // Clone for the same reason as the news items: doc is disposed before the message is
            // used.
            _post(new { type = "notes", version, them = notes.Clone() });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    private async Task CheckAsync()
    {
        PostState("checking");
        try
        {
            var updater = new Updater(_layout, _repo);
            var check = await updater.CheckAsync(_config.Channel, _life.Token);
            _channel = check.Channel;
            _installed = check.Installed;

            // If this returns true the launcher is being replaced and the app is shutting down, so
            // nothing else may be posted or checked after it.
            if (await SelfUpdateAsync()) return;
            RememberInstalledVersion();

            if (check.Installed == null)
            {
                await PostInstallAsync();
            }
            else if (check.UpdateRequired)
            {
                PostState("update", $"Version {_channel.Version} is available.");
            }
            else if (updater.QuickVerify(check.Installed) is { Count: > 0 } suspect)
            {
                // The state file says we're current but the files on disk don't
                // all match: someone deleted or changed a game file. We can't
                // tell from here whether the wad on the server still matches
                // them (the state records what the chunks were *supposed* to
                // be), so offer a full verify rather than a blind repair.
                PostState("repair", $"{suspect.Count} game files differ from the release.");
            }
            else
            {
                PostState("ready");
                await ShowNotesIfNewAsync();
            }
        }
        catch (Exception ex) when (ex is PatcherException or HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            // No server or a corrupt pointer file.
            _installed = new Updater(_layout, _repo).LoadState();
            // Only PatcherException messages are shown to the player; other failures get the
            // generic text.
            string? why = ex is PatcherException ? ex.Message : null;
            if (_installed != null) PostState("ready", (why ?? "Can't reach the update server.") + " Playing the installed version.");
            else PostState("offline", why);
        }
        // Reposted because canUninstall depends on state.json, which an install may have just
        // created.
        PostSettings();
    }

    /// <summary>
    /// The channel can ship a newer launcher than the one opening the window; when
    /// it does, swap the exe and start the new one before anything else runs.
    /// </summary>
    private async Task<bool> SelfUpdateAsync()
    {
        var rel = _channel?.Launcher;
        if (rel == null || !SelfUpdate.IsNewer(rel.Version, _version)) return false;

        PostState("checking", $"Updating the launcher to {rel.Version}…");
        // If applying fails, the check carries on with the current launcher.
        if (!await SelfUpdate.ApplyAsync(_repo, rel, _version, _exePath, _life.Token)) return false;

        SelfUpdate.Restart(_exePath, "");
        // Shutdown must run on the UI thread; Invoke runs it there whichever thread we are on.
        Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
        return true;
    }

    private async Task PostInstallAsync()
    {
        // A client already sitting in the folder counts: the resync below only
        // downloads chunks whose contents changed.
        if (File.Exists(Path.Combine(_layout.GameDirectory, "ro3.exe")))
        {
            PostState("install", "Found an RO3 client in this folder: only the changed files will be downloaded.");
            return;
        }

        // Fetch the manifest so the install screen shows a real size; a failure
        // here is harmless, the number is just missing.
        long? bytes = null;
        try
        {
            var (manifest, _) = await _repo.GetManifestAsync(_channel!, _life.Token);
            // Chunks with the same hash are downloaded once, so each is counted once. Two files
            // sharing chunk A (StoredSize 100) plus chunk B (50) give 150, not 250.
            bytes = manifest.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).Sum(c => c.StoredSize);
        }
        catch (Exception ex) when (ex is PatcherException or HttpRequestException or TaskCanceledException or IOException or JsonException) { }

        PostState("install", downloadBytes: bytes);
    }

    // -- updating and launching ------------------------------------------------

    private async Task UpdateAsync(bool verifyAll)
    {
        // No channel means the last check failed. Try once more and give up if still offline.
        if (_channel == null) { await CheckAsync(); if (_channel == null) return; }
        if (IsGameRunning())
        {
            PostState("error", "Close the game before updating.");
            return;
        }

        // Must run before any file is written: a folder only counts as fresh while it is missing
        // or empty.
        ClaimFreshDirectory();
        Directory.CreateDirectory(_layout.GameDirectory);
        // Linked to _life, so disposing the controller also stops a running update.
        _work = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        PostState("updating");

        try
        {
            var updater = new Updater(_layout, _repo);
            // Copy these into locals so the background task doesn't see later changes: CheckAsync
            // reassigns _channel and EndWork disposes _work.
            var channel = _channel;
            var token = _work.Token;

            // The update runs off the UI thread.
            var progress = ProgressReporter();
            await Task.Run(() => updater.UpdateAsync(channel, verifyAll, progress, token));
            // Clear _work before re-checking so "primary", "repair" and "changeDir" are accepted
            // again once the new state is shown.
            EndWork();
            await CheckAsync();
        }
        catch (OperationCanceledException)
        {
            EndWork();
            // _installed still reflects the state from before the update, so a first install stays
            // "install" and resumes from there.
            PostState(_installed == null ? "install" : "update", "Paused. Downloaded parts are kept; continue any time.");
        }
        catch (Exception ex)
        {
            EndWork();
            PostState("error", ex.Message);
        }
    }

    private void EndWork()
    {
        _work?.Dispose();
        _work = null;
    }

    /// <summary>
    /// Whether the folder is free for us to claim. Claiming it lets the player
    /// uninstall from the settings view later to delete what we put there.
    /// </summary>
    private void ClaimFreshDirectory()
    {
        // A known install state means the folder already holds files, so it is never claimed here.
        if (_installed != null) return;   // already ours, or an adopted earlier version
        var dir = Path.GetFullPath(_layout.GameDirectory);
        // A non-empty folder is left unclaimed, so CanUninstall stays false for it.
        if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any()) return;
        _settings.OwnedDirectory = dir;
        _settings.Save();
    }

    /// <summary>Ours, and never a drive root.</summary>
    private bool CanUninstall()
    {
        if (_settings.OwnedDirectory is not { } owned) return false;
        // Trimming makes "C:\Games\RO3\" and "C:\Games\RO3" compare equal. A drive root trims to
        // "C:", whose parent is null, so the next test rejects it.
        var dir = Path.GetFullPath(_layout.GameDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var exe = Path.GetFullPath(_exePath);
        return string.Equals(Path.GetFullPath(owned).TrimEnd(Path.DirectorySeparatorChar), dir, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(dir) is not null
            // Deleting the folder would otherwise take the launcher itself with it.
            && !exe.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(_layout.MetaDirectory, "state.json"));
    }

    /// <summary>
    /// Progress events for the page, with download speed and time left while downloading.
    /// </summary>
    private ThrottledProgress ProgressReporter()
    {
        var meter = new SpeedMeter();
        return new ThrottledProgress(p =>
        {
            // Speed and time left are only measured while downloading; other stages report 0.
            var (speed, eta) = p.Stage == UpdateStage.Download ? meter.Sample(p.BytesDone, p.BytesTotal) : (0, 0);
            _post(new
            {
                type = "progress", phase = p.Stage.ToString().ToLowerInvariant(),
                done = p.BytesDone, total = p.BytesTotal, speed, eta, file = p.File,
            });
        });
    }

    private async Task PlayAsync()
    {
        // Counts our own tracked client plus any other ro3.exe started from this same folder.
        var running = RunningGameCount();
        if (running >= MaxConcurrentClients)
        {
            PostState("ready", $"Already running {MaxConcurrentClients} clients.");
            return;
        }

        PostState("launching");
        try
        {
            var started = await GameStarter.StartAsync(_layout.GameDirectory);
            if (started.Game is not { } game)
            {
                PostState("repair", $"The game did not start: {started.Failure}.");
                return;
            }

            _game = game;
            game.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so the handler is marshalled to the dispatcher.
            // It captures this particular process so a later launch isn't mixed up with it.
            game.Exited += (_, _) => Application.Current.Dispatcher.InvokeAsync(() => OnGameExitedAsync(game));
            PostState("running");
            _gameRunningChanged(true);
        }
        catch (Exception ex)
        {
            PostState("error", ex.Message);
        }
    }

    private async Task OnGameExitedAsync(Process game)
    {
        // With two clients, _game may already point at the newer one. Only clear it when it is the
        // process that exited.
        if (ReferenceEquals(_game, game)) _game = null;
        game.Dispose();
        // The newer client this launcher started is still running: its own exit reports the stop.
        if (_game is { HasExited: false }) return;
        _gameRunningChanged(false);
        await CheckAsync();
    }

    /// <summary>
    /// Whether an ro3.exe from <b>our</b> game folder is already running.
    /// Matched by exact path, not by name, so two
    /// installs on one machine don't lock each other out.
    /// </summary>
    private bool IsGameRunning() => RunningGameCount() > 0;
    private int RunningGameCount()
    {
        var count = _game is { HasExited: false } ? 1 : 0;
        var ours = Path.GetFullPath(Path.Combine(_layout.GameDirectory, "ro3.exe"));
        foreach (var candidate in Process.GetProcessesByName("ro3"))
        {
            try
            {
                // _game was already counted above without a path check, so don't count it twice.
                if (_game != null && candidate.Id == _game.Id) continue;
                // MainModule can throw for processes we may not inspect or that have just exited.
                // Those are skipped and not counted.
                if (string.Equals(candidate.MainModule?.FileName, ours, StringComparison.OrdinalIgnoreCase)) count++;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            finally { candidate.Dispose(); }
        }
        return count;
    }

    private async Task ChangeDirectoryAsync()
    {
        // The folder can't change during an update or while the game runs from it.
        if (_work != null || _phase == "running") return;
        var chosen = _pickFolder("Game folder (an existing ROO_PC folder or an empty one)");
        if (chosen is null) return;

        // A folder holding ro3.exe, or an empty one, is used as is.
        if (!File.Exists(Path.Combine(chosen, "ro3.exe")) && Directory.EnumerateFileSystemEntries(chosen).Any())
            chosen = Path.Combine(chosen, "RO3Emu");   // don't pour files into someone's folder

        _settings.ClientDirectory = chosen;
        _settings.Save();
        _layout = new InstallLayout(chosen);
        // Forget the old install so the check and the claim judge the new folder on its own.
        _installed = null;
        PostSettings();
        await CheckAsync();
    }

    private void CreateShortcuts(bool desktop, bool startMenu)
    {
        // Create returns the failures; an empty list means every requested shortcut was made.
        var failures = (desktop || startMenu) ? Shortcuts.Create(_exePath, _config.ServerName, desktop, startMenu) : [];
        // Marked as asked even on failure or refusal, so the prompt is not shown again.
        _settings.ShortcutsAsked = true;
        _settings.Save();
        _post(new { type = "shortcuts", state = failures.Count == 0 ? "done" : "error", any = desktop || startMenu, why = failures });
    }

    public void Dispose()
    {
        _life.Cancel();
        _work?.Cancel();
        _game?.Dispose();
    }
}

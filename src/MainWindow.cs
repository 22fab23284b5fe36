using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Ro3Emu.Launcher;

/// <summary>
/// The launcher window: hosts the page in WebView2 and carries messages between the page and
/// the controller.
/// </summary>
public sealed class MainWindow : Window
{
	readonly WebView2 _web = new();
	readonly ILauncherController _controller;

	public MainWindow()
	{
		var exe = Environment.ProcessPath!;
		var folder = Path.GetDirectoryName(exe)!;
		var config = LauncherConfig.Load(Path.Combine(folder, "launcher.json"));
		Title = config.ServerName;
		Width = 1100;
		Height = 680;
		Content = _web;
		// Minimised while the game runs, back when it closes.
		_controller = new LauncherController(config, exe, Post, PickFolder,
			running => WindowState = running ? WindowState.Minimized : WindowState.Normal);
		Loaded += async (_, _) => await ShowPageAsync(Path.Combine(folder, "web", "index.html"));
		Closed += (_, _) => _controller.Dispose();
	}

	async Task ShowPageAsync(string page)
	{
		await _web.EnsureCoreWebView2Async();
		var core = _web.CoreWebView2;
		// The page asks for the picture at its relative URL hero-image; the bytes come from memory.
		core.AddWebResourceRequestedFilter("*hero-image*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, e) => e.Response = _controller.Hero is { } hero
			? core.Environment.CreateWebResourceResponse(new MemoryStream(hero.Bytes), 200, "OK", "")
			: core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
		core.NewWindowRequested += (_, e) =>
		{
			e.Handled = true;
			OpenExternal(e.Uri);
		};
		core.WebMessageReceived += async (_, e) =>
		{
			using var doc = JsonDocument.Parse(e.WebMessageAsJson);
			if (doc.RootElement.TryGetProperty("cmd", out var cmd) && cmd.GetString() is { } name)
				await _controller.HandleAsync(name, doc.RootElement.Clone());
		};
		core.Navigate(new Uri(page).AbsoluteUri);
	}

	/// <summary>Called from worker threads too, so the page is reached through the dispatcher.</summary>
	void Post(object message)
	{
		var json = JsonSerializer.Serialize(message);
		Dispatcher.InvokeAsync(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
	}

	string? PickFolder(string title)
	{
		var dialog = new OpenFolderDialog { Title = title };
		return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
	}

	/// <summary>Opens the address in the default browser.</summary>
	public static void OpenExternal(string url) =>
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}

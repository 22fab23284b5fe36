using System.Windows;

namespace Ro3Emu.Launcher;

/// <summary>
/// The WPF application: opens the launcher window.
/// </summary>
public sealed class App : Application
{
	[STAThread]
	public static void Main() => new App().Run(new MainWindow());
}

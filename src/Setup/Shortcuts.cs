namespace Ro3Emu.Setup;

/// <summary>
/// Shortcuts to the launcher on the desktop and in the Start menu, written as Internet Shortcut
/// (.url) files, a plain text format Windows opens without COM.
/// </summary>
public static class Shortcuts
{
	/// <summary>What failed, one readable line each; empty when every shortcut asked for was made.</summary>
	public static List<string> Create(string exePath, string name, bool desktop, bool startMenu)
	{
		var failures = new List<string>();
		if (desktop) Write(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "desktop");
		if (startMenu) Write(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Start menu");
		return failures;

		void Write(string folder, string where)
		{
			if (folder.Length == 0 || !Directory.Exists(folder))
			{
				failures.Add($"There is no {where} folder here.");
				return;
			}
			try
			{
				File.WriteAllText(Path.Combine(folder, name + ".url"),
					$"[InternetShortcut]\r\nURL={new Uri(exePath).AbsoluteUri}\r\nIconFile={exePath}\r\nIconIndex=0\r\n");
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				failures.Add($"The {where} shortcut could not be written: {ex.Message}");
			}
		}
	}
}

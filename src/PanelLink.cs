namespace Ro3Emu.Launcher;

/// <summary>
/// The account panel's address from the config, when it is one a browser can open.
/// </summary>
public static class PanelLink
{
	/// <summary>The URL when it is an absolute http or https address, else null.</summary>
	public static string? Configured(string? url) =>
		Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
			? uri.AbsoluteUri
			: null;
}

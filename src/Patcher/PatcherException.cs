namespace Ro3Emu.Patcher;

/// <summary>
/// An update failure whose message can be shown to the player as it is.
/// </summary>
public sealed class PatcherException(string message, Exception? inner = null) : Exception(message, inner);

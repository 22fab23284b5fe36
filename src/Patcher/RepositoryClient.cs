using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Ro3Emu.Patcher;

/// <summary>
/// Reads files from the update repository: channel pointers, manifests, chunks, notes and news.
/// </summary>
public sealed class RepositoryClient
{
	readonly HttpClient _http;

	public RepositoryClient(Uri baseUri)
	{
		// A base without a trailing slash would drop its last segment from every relative path.
		var root = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
		_http = new HttpClient { BaseAddress = root };
	}

	/// <summary>
	/// The file's bytes, or null when the repository has no such file. Other failed answers are
	/// a PatcherException; an unreachable server stays an HttpRequestException.
	/// </summary>
	public async Task<byte[]?> TryGetBytesAsync(string path, CancellationToken token)
	{
		using var response = await _http.GetAsync(path, token);
		if (response.StatusCode == HttpStatusCode.NotFound) return null;
		if (!response.IsSuccessStatusCode)
			throw new PatcherException($"The update server answered {(int)response.StatusCode} for {path}.");
		return await response.Content.ReadAsByteArrayAsync(token);
	}

	/// <summary>The channel's pointer file: which version is current and where its manifest is.</summary>
	public async Task<ChannelInfo> GetChannelAsync(string channel, CancellationToken token) =>
		Parse<ChannelInfo>(await TryGetBytesAsync($"channels/{channel}.json", token)
			?? throw new PatcherException($"The update server has no channel \"{channel}\"."), $"channel \"{channel}\"");

	/// <summary>The manifest, with the raw bytes that become state.json once installed.</summary>
	public async Task<(Manifest Manifest, byte[] Raw)> GetManifestAsync(ChannelInfo channel, CancellationToken token)
	{
		var raw = await TryGetBytesAsync(channel.Manifest, token)
			?? throw new PatcherException($"The update server is missing the file list of version {channel.Version}.");
		return (Parse<Manifest>(raw, $"file list of version {channel.Version}"), raw);
	}

	/// <summary>Unreadable JSON becomes a message a player can read.</summary>
	static T Parse<T>(byte[] json, string what)
	{
		try
		{
			return JsonSerializer.Deserialize<T>(json) ?? throw new JsonException("null");
		}
		catch (JsonException ex)
		{
			throw new PatcherException($"The {what} on the update server can't be read.", ex);
		}
	}
}

using System.Net;

namespace BRILAVO.Player.Windows;

/// <summary>
/// The one HttpClient every download request goes through. Redirects are not followed here:
/// SendSafeMediaWithFinalUriAsync follows them by hand so each hop is checked. Requests ask for
/// identity, so nothing is decompressed.
/// </summary>
internal static class FrozenHttpClient
{
    internal static HttpClient Shared { get; } = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(20)
    });
}

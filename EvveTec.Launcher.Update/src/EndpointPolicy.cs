namespace EvveTec.Launcher.Update;

public static class EndpointPolicy
{
    /// <summary>
    /// Allows HTTPS anywhere, and plain HTTP only for a loopback host, whether named or given as an
    /// IP literal; anything else throws.
    /// </summary>
    public static void EnsureSecureOrLoopback(Uri uri)
    {
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && (uri.IsLoopback || (System.Net.IPAddress.TryParse(uri.Host, out var address) && System.Net.IPAddress.IsLoopback(address))))
        {
            return;
        }

        throw new InvalidOperationException($"Untrusted endpoint: {uri}. Production endpoints must use HTTPS/WSS.");
    }

    /// <summary>
    /// Allows WSS anywhere and WS only when the URI reports itself as loopback.
    /// </summary>
    public static void EnsureSecureWebSocketOrLoopback(Uri uri)
    {
        if (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase) && uri.IsLoopback)
        {
            return;
        }

        throw new InvalidOperationException($"Untrusted Voice endpoint: {uri}. Production endpoints must use WSS.");
    }
}

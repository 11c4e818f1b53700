/*
 * Builds, splits and checks a channel's network output URL. The editor builds SRT, UDP, RTMP and
 * RTMPS URLs from host, port, path, stream key and SRT latency, or takes a custom URL. A blank URL
 * is valid: the channel is then served only on its own TCP port.
 */
namespace TVChannelStudio.App.Services;

public static class NetworkOutputService
{
    /// <summary>
    /// The editor's fields for one URL: Protocol uses the upper-case names that Build switches on,
    /// and RawUrl keeps the trimmed text that was parsed.
    /// </summary>
    public sealed record OutputParts(string Protocol, string Host, int Port, string Path, string StreamKey, int SrtLatencyMs, string RawUrl);

    public static string Build(string protocol, string host, int port, string path, string streamKey, int srtLatencyMs, string customUrl)
    {
        host = host.Trim();
        var portPart = port > 0 ? ":" + port : string.Empty;
        switch (protocol)
        {
            case "UDP":
                return $"udp://{host}{portPart}";
            case "SRT":
                // Latency is taken in milliseconds and written in microseconds, with negatives
                // clamped to 0: 250 becomes latency=250000.
                return $"srt://{host}{portPart}?mode=caller&latency={Math.Max(0, srtLatencyMs) * 1000}";
            case "RTMP":
            case "RTMPS":
                var application = path.Trim().Trim('/');
                var key = streamKey.Trim().Trim('/');
                var url = $"{protocol.ToLowerInvariant()}://{host}{portPart}/{application}";
                // Slashes are trimmed from both ends of path and key, so "live" and "abc/def" give
                // .../live/abc/def; with an empty application the trailing slash is dropped before
                // the key is added.
                return key.Length > 0 ? url.TrimEnd('/') + "/" + key : url;
            default:
                // Any other protocol name, CUSTOM included, returns the custom URL without its
                // outer spaces.
                return customUrl.Trim();
        }
    }

    public static OutputParts Parse(string? url)
    {
        var raw = url?.Trim() ?? string.Empty;
        // Text that is not an absolute URI opens the editor as CUSTOM, but blank text opens it as
        // SRT with the 120 ms default latency.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            return new OutputParts(raw.Length == 0 ? "SRT" : "CUSTOM", string.Empty, 0, string.Empty, string.Empty, 120, raw);
        var protocol = uri.Scheme.ToUpperInvariant();
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        switch (protocol)
        {
            case "UDP":
                return new OutputParts(protocol, uri.Host, uri.Port, string.Empty, string.Empty, 120, raw);
            case "SRT":
                // This reverses Build's conversion: latency=250000 gives 250 ms, and a missing or
                // non-numeric value gives 120.
                var latency = int.TryParse(query["latency"], out var microseconds) ? microseconds / 1000 : 120;
                return new OutputParts(protocol, uri.Host, uri.Port, string.Empty, string.Empty, latency, raw);
            case "RTMP":
            case "RTMPS":
                // The path splits into at most two parts, so the first segment is the application
                // and everything after it, slashes included, is the stream key.
                var segments = uri.AbsolutePath.Trim('/').Split('/', 2);
                return new OutputParts(protocol, uri.Host, uri.IsDefaultPort ? 0 : uri.Port, segments[0],
                    segments.Length > 1 ? segments[1] : string.Empty, 120, raw);
            default:
                return new OutputParts("CUSTOM", uri.Host, uri.Port, uri.AbsolutePath, string.Empty, 120, raw);
        }
    }

    public static (bool IsValid, string Message) Validate(string? url)
    {
        var value = url?.Trim() ?? string.Empty;
        if (value.Length == 0) return (true, "No network output. The channel is served on its TCP port.");
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return (false, "Enter a complete output URL, for example srt://host:9000.");
        if (uri.IsFile)
            return (true, "Local file output.");
        if (uri.Scheme is not ("udp" or "srt" or "rtmp" or "rtmps"))
            return (false, $"Unsupported protocol '{uri.Scheme}'. Use SRT, UDP, RTMP or RTMPS.");
        if (string.IsNullOrWhiteSpace(uri.Host))
            return (false, "The output URL has no host.");
        if (uri.Scheme is "udp" or "srt" && uri.Port is <= 0 or > 65535)
            return (false, "Enter a port between 1 and 65535.");
        if (uri.Scheme is "rtmp" or "rtmps" && uri.AbsolutePath.Trim('/').Length == 0)
            return (false, "Enter the RTMP application and stream key.");
        return (true, $"{uri.Scheme.ToUpperInvariant()} output to {uri.Host}" + (uri.Port > 0 ? ":" + uri.Port : string.Empty) + ".");
    }
}

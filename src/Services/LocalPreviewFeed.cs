/*
 * Relays transport stream datagrams to one local TCP viewer per Open call, and lets a new viewer
 * start at the latest video keyframe. Publish runs under one lock. It keeps a byte-capped cache
 * that begins at the last keyframe and pushes each datagram into every attached viewer's channel.
 * Open binds an OS-chosen loopback port and hands the listener to ServeAsync. ServeAsync accepts
 * one client, replays a snapshot of the cache, then streams live datagrams until cancellation, a
 * socket error or the viewer falling behind.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace TVChannelStudio.App.Services;

internal sealed class LocalPreviewFeed
{
    /// <summary>
    /// Once the cache would pass 4 MiB, it is dropped and stays empty until the next keyframe.
    /// </summary>
    private const int MaxCachedBytes = 4 * 1024 * 1024;
    private readonly object _sync = new();
    private readonly List<byte[]> _keyframeCache = [];
    private readonly List<Channel<byte[]>> _viewers = [];
    private byte[]? _previous;
    private int _cachedBytes;
    private bool _hasKeyframe;

    internal void Publish(byte[] datagram)
    {
        lock (_sync)
        {
            if (StartsVideoKeyframe(datagram))
            {
                _keyframeCache.Clear();
                _cachedBytes = 0;
                _hasKeyframe = true;
                // The datagram received just before the keyframe goes at the head of the new
                // cache.
                if (_previous is not null) Cache(_previous);
            }
            if (_hasKeyframe) Cache(datagram);
            _previous = datagram;
            for (var index = _viewers.Count - 1; index >= 0; index--)
            {
                var viewer = _viewers[index];
                // TryWrite fails when this viewer's bounded channel is full, so a slow viewer is
                // completed and dropped instead of blocking Publish, and that ends its ServeAsync
                // read loop. Walking backwards keeps the remaining indexes valid while removing.
                if (!viewer.Writer.TryWrite(datagram)) { viewer.Writer.TryComplete(); _viewers.RemoveAt(index); }
            }
        }
    }

    internal string Open(CancellationToken lifetime)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, and a backlog of 1 fits the single viewer that is
        // served.
        listener.Start(1);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = ServeAsync(listener, lifetime);
        return $"tcp://127.0.0.1:{port}";
    }

    private async Task ServeAsync(TcpListener listener, CancellationToken lifetime)
    {
        Channel<byte[]>? viewer = null;
        TcpClient? client = null;
        NetworkStream? stream = null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        try
        {
            // The client must connect within 5 seconds, or the accept is cancelled and the
            // listener closed in finally.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            client = await listener.AcceptTcpClientAsync(timeout.Token).ConfigureAwait(false);
            listener.Stop();
            client.NoDelay = true;
            stream = client.GetStream();
            byte[][] cached;
            // Publish holds the same lock, so each datagram lands either in the cache snapshot or
            // in the new channel, never in both and never in neither.
            lock (_sync)
            {
                viewer = Channel.CreateBounded<byte[]>(2048);
                _viewers.Add(viewer);
                cached = _keyframeCache.ToArray();
            }
            foreach (var datagram in cached) await stream.WriteAsync(datagram, lifetime).ConfigureAwait(false);
            await foreach (var datagram in viewer.Reader.ReadAllAsync(lifetime).ConfigureAwait(false)) await stream.WriteAsync(datagram, lifetime).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            listener.Stop();
            lock (_sync) if (viewer is not null) _viewers.Remove(viewer);
            stream?.Dispose();
            client?.Dispose();
        }
    }

    private void Cache(byte[] datagram)
    {
        // On overflow the cache is cleared and caching turned off rather than trimmed, so it never
        // holds data that does not start at a keyframe.
        if (_cachedBytes + datagram.Length > MaxCachedBytes)
        {
            _keyframeCache.Clear();
            _cachedBytes = 0;
            _hasKeyframe = false;
            return;
        }
        _keyframeCache.Add(datagram);
        _cachedBytes += datagram.Length;
    }

    private static bool StartsVideoKeyframe(byte[] datagram)
    {
        // Checks each whole 188-byte packet for sync byte 0x47, payload-unit-start on PID 0x100
        // (mask 0x5F ignores the error and priority bits), an adaptation field of nonzero length,
        // and the random access indicator. Trailing bytes shorter than a packet are ignored.
        for (var offset = 0; offset + 188 <= datagram.Length; offset += 188)
        {
            if (datagram[offset] != 0x47 || (datagram[offset + 1] & 0x5F) != 0x41 || datagram[offset + 2] != 0) continue;
            var randomAccess = (datagram[offset + 3] & 0x20) != 0 && datagram[offset + 4] > 0 && (datagram[offset + 5] & 0x40) != 0;
            if (randomAccess) return true;
        }
        return false;
    }
}

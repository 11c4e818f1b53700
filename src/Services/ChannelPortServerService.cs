/*
 * Serves each channel's live stream as a minimal HTTP/1.1 MPEG-TS endpoint, one TCP listener per
 * channel. TryStart registers a ListenerState and starts two background loops that share it.
 * AcceptLoopAsync hands every connection to HandleClientAsync, which checks the request, adds a
 * ClientState to the shared Clients map and drains that client's queue to the socket.
 * RelayLoopAsync runs an FFmpeg remux of the channel's loopback UDP preview while at least one
 * client is registered, cuts its output into 188-byte packets and pushes them into each client's
 * queue. Start and stop paths take the Sync lock and tear down through StopUnsafe, and Errors
 * keeps the latest problem per channel.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace TVChannelStudio.App.Services;

public static class ChannelPortServerService
{
    // Each client starts at the first keyframe, prefixed with the latest
    // PAT/PMT packets, and then receives the relayed TS chunks.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Applies to each single socket write; one write blocked longer than 90 s ends the connection
    /// with a TCP write timeout reason.
    /// </summary>
    private static readonly TimeSpan ClientWriteTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// If FFmpeg's stdout yields no bytes for 30 s, the relay run throws and is restarted after the
    /// backoff.
    /// </summary>
    private static readonly TimeSpan RelayInputTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Checked after stale clients from the same address are evicted; a request beyond the limit
    /// gets a 503.
    /// </summary>
    private const int MaxClientsPerChannel = 8;
    /// <summary>
    /// 32 MiB (33,554,432 bytes) of queued but not yet written data per client; a chunk that would
    /// push a client past this disconnects it.
    /// </summary>
    private const long MaxClientBufferedBytes = 32L << 20;
    /// <summary>
    /// A registered client from the same remote address whose last completed write is at least this
    /// old is replaced by the new request.
    /// </summary>
    private static readonly TimeSpan DuplicateClientStaleAfter =
        TimeSpan.FromSeconds(15);
    /// <summary>
    /// Pause after each relay run, successful or failed, before a new FFmpeg process is started.
    /// </summary>
    private static readonly TimeSpan RelayRestartBackoff = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Serializes start, stop and port-ownership checks; the dictionaries are concurrent, but
    /// TryStart's check-then-replace sequence needs this lock to be consistent.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One entry per running channel; an entry exists from registration in TryStart until
    /// StopUnsafe removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ListenerState> Listeners = new();
    /// <summary>
    /// Latest user-facing problem per channel; GetLastError returns an empty string when no entry
    /// exists.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, string> Errors = new();
    /// <summary>
    /// Used only to name log entries; entries are kept after a channel stops.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, string> ChannelNames = new();
    private static readonly LoggingService NetworkLogs = new();

    public static bool IsListening(Guid channelId) => Listeners.ContainsKey(channelId);

    public static int? GetListeningPort(Guid channelId) => Listeners.TryGetValue(channelId, out var listener)
        ? listener.Port
        : null;

    public static string GetLastError(Guid channelId) => Errors.TryGetValue(channelId, out var error)
        ? error
        : string.Empty;

    /// <summary>
    /// Returns true without restarting when the channel already listens on the same port with the
    /// same token. A different port or token stops the current listener and binds a new one; an
    /// empty token binds loopback only, and any token binds all interfaces.
    /// </summary>
    public static bool TryStart(Guid channelId, int port, string? accessToken = null,
        string? channelName = null)
    {
        // A null or whitespace-only token becomes empty, which disables authorization and limits
        // the bind to loopback.
        var token = accessToken?.Trim() ?? string.Empty;
        // The name is recorded before validation, so it is kept even if this start fails.
        if (!string.IsNullOrWhiteSpace(channelName))
            ChannelNames[channelId] = channelName.Trim();
        if (port is <= 0 or > 65535)
        {
            Errors[channelId] = "Port must be between 1 and 65535.";
            return false;
        }

        lock (Sync)
        {
            // Example: calling TryStart(id, 9000, "abc") twice keeps the first listener and its
            // connected viewers; the token comparison is ordinal, so "ABC" would restart it.
            if (Listeners.TryGetValue(channelId, out var existing) && existing.Port == port &&
                string.Equals(existing.AccessToken, token, StringComparison.Ordinal))
            {
                Errors.TryRemove(channelId, out _);
                return true;
            }

            // Only ports held by other channels conflict; a port change for this channel falls
            // through to the restart below.
            if (Listeners.Values.Any(x => x.ChannelId != channelId && x.Port == port))
            {
                Errors[channelId] = $"TCP port {port} is already assigned to another channel.";
                return false;
            }

            // The old listener is released before binding, so a restart on the same port with a
            // new token can bind again; if the new bind then fails, the channel is left without a
            // listener.
            StopUnsafe(channelId);
            try
            {
                var cancellation = new CancellationTokenSource();
                var listener = new TcpListener(
                    token.Length == 0 ? IPAddress.Loopback : IPAddress.Any, port);
                listener.Start();
                var state = new ListenerState
                {
                    ChannelId = channelId,
                    Port = port,
                    Listener = listener,
                    Cancellation = cancellation,
                    AccessToken = token
                };
                // Registered before the loops start; both loops receive the state object directly
                // and stop through its Cancellation source.
                Listeners[channelId] = state;
                state.AcceptLoop = Task.Run(() => AcceptLoopAsync(state));
                state.RelayLoop = Task.Run(() => RelayLoopAsync(state));
                Errors.TryRemove(channelId, out _);
                Log(state, "LISTENER ACTIVE");
                return true;
            }
            catch (Exception ex)
            {
                Errors[channelId] = ex.Message;
                return false;
            }
        }
    }

    public static void Stop(Guid channelId)
    {
        lock (Sync)
        {
            StopUnsafe(channelId);
        }
    }

    /// <summary>
    /// Keys are copied first because StopUnsafe removes entries while this iterates.
    /// </summary>
    public static void StopAll()
    {
        lock (Sync)
        {
            foreach (var channelId in Listeners.Keys.ToList())
            {
                StopUnsafe(channelId);
            }
        }
    }

    /// <summary>
    /// A port already used by this channel counts as available and one used by another channel does
    /// not; otherwise the OS is probed by briefly binding it on all interfaces.
    /// </summary>
    public static bool IsPortAvailable(Guid channelId, int port)
    {
        if (port is <= 0 or > 65535)
            return false;
        lock (Sync)
        {
            var owner = Listeners.Values.FirstOrDefault(x => x.Port == port);
            if (owner is not null)
                return owner.ChannelId == channelId;
        }

        TcpListener? listener = null;
        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                listener?.Stop();
            }
            catch
            {
                /* listener not fully initialized */
            }
        }
    }

    /// <summary>
    /// Scans upward from startPort, clamped into 1..65535, skipping reserved and active ports, and
    /// returns the first port the OS lets bind, or 0 if none. Example: startPort 9000 with 9000
    /// reserved and 9001 active returns 9002 if it binds.
    /// </summary>
    public static int GetNextAvailablePort(
        int startPort = 9000,
        IEnumerable<int>? reservedPorts = null)
    {
        var reserved = reservedPorts?.ToHashSet() ?? [];
        HashSet<int> active;
        // Active ports are copied under the lock so the slower OS probes below run without holding
        // it.
        lock (Sync)
            active = Listeners.Values.Select(x => x.Port).ToHashSet();
        for (var port = Math.Clamp(startPort, 1, 65535); port <= 65535; port++)
        {
            if (!reserved.Contains(port) && !active.Contains(port) &&
                IsOsPortAvailable(port))
                return port;
        }

        return 0;
    }

    public static string GetLocalUrl(int port, string? accessToken = null)
    {
        return GetUrl(string.IsNullOrWhiteSpace(accessToken)
            ? "127.0.0.1"
            : GetPreferredLocalIPv4(), port, accessToken);
    }

    public static string GetUrl(string host, int port, string? accessToken = null)
    {
        var normalizedHost = string.IsNullOrWhiteSpace(host)
            ? GetPreferredLocalIPv4()
            : host.Trim();
        normalizedHost = normalizedHost.Replace("http://", string.Empty,
                StringComparison.OrdinalIgnoreCase)
            .Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim().TrimEnd('/');
        if (normalizedHost.Contains('/'))
            normalizedHost = normalizedHost.Split('/', 2)[0];
        // Text that parses as an IP address is kept whole, so IPv6 literals are not cut at their
        // first colon.
        if (normalizedHost.Contains(':') && !IPAddress.TryParse(normalizedHost, out _))
            normalizedHost = normalizedHost.Split(':', 2)[0];
        // The token is escaped here and unescaped again by IsAuthorized when a request is checked.
        var token = accessToken?.Trim();
        return string.IsNullOrWhiteSpace(token)
            ? $"http://{normalizedHost}:{port}/"
            : $"http://{normalizedHost}:{port}/?token={Uri.EscapeDataString(token)}";
    }

    /// <summary>
    /// Caller must hold Sync. Removing the entry first makes a repeated call return at once.
    /// Cancelling ends pending reads, waits and writes that use the server token, and stopping the
    /// listener ends the accept call.
    /// </summary>
    private static void StopUnsafe(Guid channelId)
    {
        if (!Listeners.TryRemove(channelId, out var state))
        {
            return;
        }

        Log(state, "LISTENER STOPPED");
        try
        {
            state.Cancellation.Cancel();
        }
        catch
        {
            /* listener already stopped */
        }

        try
        {
            state.Listener.Stop();
        }
        catch
        {
            /* listener already stopped */
        }

        // Exchange takes the process reference, so the relay loop's later CompareExchange finds
        // null and leaves the field alone; that loop still waits for and disposes its own process
        // object.
        var relayProcess = Interlocked.Exchange(ref state.RelayProcess, null);

        try
        {
            if (relayProcess is not null && !relayProcess.HasExited)
                relayProcess.Kill(true);
        }
        catch
        {
            /* relay already stopped */
        }

        // The reason is recorded before the queue is completed and the token cancelled; disposing
        // the socket also aborts a write already in progress.
        foreach (var client in state.Clients.Values)
        {
            client.RequestedDisconnectReason = "listener stopped";
            client.Queue.Writer.TryComplete();
            try
            {
                client.Cancellation.Cancel();
            }
            catch
            {
                /* request already closed */
            }

            try
            {
                client.Client.Dispose();
            }
            catch
            {
                /* socket already disposed by client handler */
            }
        }

        // Handlers that finish later find their entry already gone, so their own TryRemove does
        // nothing.
        state.Clients.Clear();
    }

    /// <summary>
    /// Runs until the listener is cancelled or stopped, which surfaces as
    /// OperationCanceledException or ObjectDisposedException. Any other accept error is recorded
    /// and retried after 250 ms, so a persistent failure does not spin.
    /// </summary>
    private static async Task AcceptLoopAsync(ListenerState state)
    {
        while (!state.Cancellation.IsCancellationRequested)
        {
            try
            {
                var client = await state.Listener.AcceptTcpClientAsync(
                    state.Cancellation.Token);
                // Sends each relayed chunk immediately instead of waiting to coalesce small
                // writes.
                client.NoDelay = true;
                // Network backpressure, not encoder stalls, should throttle playback.
                client.SendBufferSize = 4 << 20;
                // Inbound traffic is only the request, so a small receive buffer is enough.
                client.ReceiveBufferSize = 64 << 10;
                // Detect peers that disappear without a FIN, while the request or an
                // idle MPEG-TS stream exists, instead of leaking a server slot.
                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.KeepAlive,
                    true);
                // Not awaited; each handler owns the client and disposes it when the connection
                // ends.
                _ = Task.Run(() => HandleClientAsync(state, client));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Errors[state.ChannelId] = ex.Message;
                try
                {
                    await Task.Delay(250, state.Cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Handles one connection from request to disconnect. It reads the request under
    /// RequestTimeout, answers 405, 403 or 503 for a non-GET, a bad token or missing FFmpeg, evicts
    /// stale clients from the same address, enforces the client limit, writes 200 headers,
    /// registers the client and writes queued chunks until it ends. Only registered clients are
    /// logged on disconnect.
    /// </summary>
    private static async Task HandleClientAsync(ListenerState state, TcpClient client)
    {
        var channelId = state.ChannelId;
        var serverToken = state.Cancellation.Token;
        ClientState? subscriber = null;
        var remoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        // The address without the port identifies a returning viewer, because a reconnect from the
        // same host uses a new source port.
        var remoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)
            ?.Address.ToString() ?? remoteEndpoint;
        var disconnectReason = "client closed connection";
        using var ownedClient = client;
        using var stream = client.GetStream();
        // Linked to the server token so stopping the listener cancels every client; it is also
        // stored in ClientState so RequestClientDisconnect can cancel this one connection.
        using var clientCancellation = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
        try
        {
            // leaveOpen is true, so disposing the reader leaves the stream open for the response
            // writes.
            using var reader = new StreamReader(
                stream,
                Encoding.ASCII,
                false,
                4096,
                true);
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
            requestTimeout.CancelAfter(RequestTimeout);
            var requestLine = await reader.ReadLineAsync(requestTimeout.Token);
            // An empty or closed connection is dropped without any response.
            if (string.IsNullOrWhiteSpace(requestLine))
                return;
            string? header;
            // Header lines are read and discarded up to the blank line; end of stream returns
            // null, which also ends this loop.
            do
            {
                header = await reader.ReadLineAsync(requestTimeout.Token);
            } while (!string.IsNullOrEmpty(header));
            // Example: "GET /?token=abc HTTP/1.1" splits into three parts, and parts[1],
            // "/?token=abc", is checked for the token.
            var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                await WriteStatusAsync(stream, 405, "Method Not Allowed", serverToken);
                return;
            }

            if (!IsAuthorized(parts[1], state.AccessToken))
            {
                await WriteStatusAsync(stream, 403, "Forbidden", serverToken);
                return;
            }

            if (!BundledFfmpegPaths.IsReady)
            {
                await WriteStatusAsync(stream, 503, "FFmpeg unavailable", serverToken);
                return;
            }

            foreach (var existing in state.Clients.Values
                         .Where(existing => string.Equals(
                             existing.RemoteAddress,
                             remoteAddress,
                             StringComparison.OrdinalIgnoreCase) &&
                                            DateTime.UtcNow - existing.LastWriteCompletedUtc >=
                                            DuplicateClientStaleAfter)
                         .ToList())
            {
                RequestClientDisconnect(
                    state,
                    existing,
                    "Stalled connection",
                    "STALE CLIENT REPLACED");
            }

            if (state.Clients.Count >= MaxClientsPerChannel)
            {
                await WriteStatusAsync(
                    stream,
                    503,
                    "Channel client limit reached",
                    serverToken);
                return;
            }

            // No Content-Length is sent; the stream runs until either side closes the connection.
            var headers =
                "HTTP/1.1 200 OK\r\nContent-Type: video/mp2t\r\n" +
                "Cache-Control: no-store, no-cache, must-revalidate\r\nPragma: no-cache\r\n" +
                "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(headers);
            await stream.WriteAsync(headerBytes, serverToken);
            await stream.FlushAsync(serverToken);

            // Unbounded, so the relay never waits on a slow viewer; growth is limited instead by
            // the BufferedBytes accounting in the relay loop. The relay loop is the only writer
            // and this handler the only reader.
            var queue = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            });
            // LastWriteCompletedUtc starts at now, so a new client is not immediately treated as
            // stale by the next request from its address.
            subscriber = new ClientState
            {
                Id = Interlocked.Increment(ref state.NextClientId),
                Client = client,
                Queue = queue,
                Cancellation = clientCancellation,
                RemoteEndpoint = remoteEndpoint,
                RemoteAddress = remoteAddress,
                LastWriteCompletedUtc = DateTime.UtcNow
            };
            // Registered only after the 200 headers are sent, so relayed data never precedes them;
            // a non-empty Clients map is what makes the relay loop start FFmpeg.
            state.Clients[subscriber.Id] = subscriber;
            Errors.TryRemove(channelId, out _);
            Log(state, $"SERVER CONNECTED: remote={remoteEndpoint} " +
                       $"clients={state.Clients.Count}");
            var clientToken = clientCancellation.Token;
            // Ends when the queue is completed or the client token is cancelled; a cancellation
            // that reaches the outer catch reports RequestedDisconnectReason when one was set.
            await foreach (var packet in queue.Reader.ReadAllAsync(clientToken))
            {
                // Linked to the client token, so either a disconnect request or 90 s without
                // progress cancels this write.
                using var writeTimeout = CancellationTokenSource
                    .CreateLinkedTokenSource(clientToken);
                writeTimeout.CancelAfter(ClientWriteTimeout);
                try
                {
                    await stream.WriteAsync(packet, writeTimeout.Token).ConfigureAwait(false);
                    // Subtracted only after the write finishes; the relay added the length before
                    // queuing, so BufferedBytes covers both queued and in-flight bytes.
                    Interlocked.Add(ref subscriber.BufferedBytes, -packet.Length);
                    subscriber.LastWriteCompletedUtc = DateTime.UtcNow;
                }
                catch (OperationCanceledException) when (!serverToken.IsCancellationRequested)
                {
                    // A set reason means RequestClientDisconnect cancelled the write; without one
                    // the write timer expired.
                    if (!string.IsNullOrWhiteSpace(
                            subscriber.RequestedDisconnectReason))
                    {
                        disconnectReason =
                            subscriber.RequestedDisconnectReason;
                        return;
                    }

                    disconnectReason = $"TCP write timeout after " +
                                       $"{ClientWriteTimeout.TotalSeconds:0}s";
                    Errors[channelId] = disconnectReason;
                    Log(state, "TCP WRITE TIMEOUT: remote=" + remoteEndpoint);
                    // Thrown so the TimeoutException catch below records this message as the
                    // disconnect reason.
                    throw new TimeoutException(disconnectReason);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Without a subscriber this is the request timeout; with one, a recorded disconnect
            // reason takes priority.
            disconnectReason = !serverToken.IsCancellationRequested
                ? subscriber?.RequestedDisconnectReason
                  ?? "request/client timeout"
                : "listener stopped";
        }
        catch (TimeoutException ex)
        {
            disconnectReason = ex.Message;
        }
        catch (IOException ex)
        {
            disconnectReason = $"I/O disconnect: {ex.Message}";
        }
        catch (SocketException ex)
        {
            disconnectReason = $"socket disconnect: {ex.SocketErrorCode} ({ex.Message})";
        }
        catch (Exception ex)
        {
            disconnectReason = $"unexpected disconnect: {ex.Message}";
            Errors[channelId] = ex.Message;
        }
        finally
        {
            // TryRemove may find nothing because RequestClientDisconnect or StopUnsafe already
            // removed the entry; completing the writer makes any later relay TryWrite fail and
            // roll back its byte count.
            if (subscriber is not null)
            {
                state.Clients.TryRemove(subscriber.Id, out _);
                subscriber.Queue.Writer.TryComplete();
                // ConnectedAtUtc is set when the subscriber is built, so the logged duration
                // starts after the 200 headers were sent.
                var connectionDuration = DateTime.UtcNow - subscriber.ConnectedAtUtc;
                Log(state, $"SERVER DISCONNECTED: remote={remoteEndpoint} " +
                           $"after={connectionDuration.TotalSeconds:0.0}s " +
                           $"reason={disconnectReason}");
            }
        }
    }

    /// <summary>
    /// Each pass runs one FFmpeg process: it polls every 250 ms while no client is registered, then
    /// relays until clients are gone, stdout ends or an error occurs, cleans up the process and
    /// waits the backoff. Every pass starts with no PAT or PMT and resets HasRandomAccess, so after
    /// a restart each viewer resumes at a keyframe.
    /// </summary>
    private static async Task RelayLoopAsync(ListenerState state)
    {
        var serverToken = state.Cancellation.Token;
        while (!serverToken.IsCancellationRequested)
        {
            // Stale relay errors are cleared while nobody is watching; stopping during this wait
            // ends the loop's task as cancelled.
            while (!serverToken.IsCancellationRequested && state.Clients.IsEmpty)
            {
                Errors.TryRemove(state.ChannelId, out _);
                await Task.Delay(250, serverToken).ConfigureAwait(false);
            }

            if (serverToken.IsCancellationRequested)
                break;

            Process? process = null;
            try
            {
                // Uses continue, so this path waits 2 s and skips the regular backoff below.
                if (!BundledFfmpegPaths.IsReady)
                {
                    Errors[state.ChannelId] = "FFmpeg unavailable.";
                    await Task.Delay(2000, serverToken);
                    process = null;
                    continue;
                }

                // FFmpeg reads UDP on loopback at the channel's preview port; reuse=1 lets the
                // socket share that port with other readers.
                var previewPort = GetPreviewPort(state.ChannelId);
                var inputUrl = $"udp://@127.0.0.1:{previewPort}" +
                               "?fifo_size=1000000&overrun_nonfatal=1&reuse=1";
                // Copies the first video and an optional first audio stream without re-encoding,
                // on fixed PIDs 256 and 257 with the PMT on 4096; these are the PIDs the packet
                // scan below looks for. Repeated PAT/PMT headers mean a fresh copy is available
                // ahead of later keyframes.
                var arguments =
                    $"-hide_banner -loglevel error " +
                    $"-fflags +genpts+discardcorrupt " +
                    $"-dts_delta_threshold 2 -f mpegts -analyzeduration 1000000 " +
                    $"-probesize 524288 -i \"{inputUrl}\" " +
                    "-map 0:v:0 -map 0:a:0? -c copy -streamid 0:256 -streamid 1:257 " +
                    "-mpegts_pmt_start_pid 4096 " +
                    "-mpegts_flags +resend_headers+pat_pmt_at_frames+initial_discontinuity " +
                    "-muxdelay 0 -muxpreload 0 -flush_packets 1 -f mpegts pipe:1";
                process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = BundledFfmpegPaths.FfmpegPath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                process.Start();
                // Published so StopUnsafe can kill the process while this loop is blocked in a
                // read.
                Interlocked.Exchange(ref state.RelayProcess, process);
                // Stderr is drained concurrently so FFmpeg cannot block on a full stderr pipe; its
                // text is added to the restart error.
                var errorTask = process.StandardError.ReadToEndAsync(serverToken);
                Errors.TryRemove(state.ChannelId, out _);
                Log(state, $"RELAY ACTIVE: clients={state.Clients.Count}");
                // 64 KiB of read space plus one packet, because up to 187 carried bytes of a
                // partial packet sit at the front before each read.
                var buffer = new byte[(64 << 10) + 188];
                var carried = 0;
                byte[]? latestPat = null;
                byte[]? latestPmt = null;
                // Every current client, including ones already watching the previous process,
                // waits for a keyframe from this new process.
                foreach (var client in state.Clients.Values)
                    client.HasRandomAccess = false;

                while (!serverToken.IsCancellationRequested && !state.Clients.IsEmpty)
                {
                    // A fresh watchdog for each read, so the 30 s limit counts from the latest
                    // successful read.
                    using var readWatchdog = CancellationTokenSource
                        .CreateLinkedTokenSource(serverToken);
                    readWatchdog.CancelAfter(RelayInputTimeout);
                    int read;
                    try
                    {
                        read = await process.StandardOutput.BaseStream.ReadAsync(
                                buffer.AsMemory(carried),
                                readWatchdog.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!serverToken.IsCancellationRequested)
                    {
                        var reason = $"No MPEG-TS packets were received for " +
                                     $"{RelayInputTimeout.TotalSeconds:0} seconds.";
                        Log(state, "RELAY INPUT TIMEOUT: " + reason);
                        throw new TimeoutException(reason);
                    }
                    // Zero bytes means FFmpeg closed stdout; the run ends and is reported as a
                    // relay restart below.
                    if (read == 0)
                        break;
                    // Example: 100 carried bytes plus 1,000 read gives 1,100 available; 940 bytes
                    // form five whole packets and the remaining 160 are carried into the next
                    // read.
                    var available = carried + read;
                    var validBytes = available - available % 188;
                    var startOffset = -1;
                    byte[]? startPat = null;
                    byte[]? startPmt = null;
                    for (var offset = 0; offset < validBytes; offset += 188)
                    {
                        // Every packet must begin with the MPEG-TS sync byte 0x47; a mismatch
                        // means the stream lost alignment, so this run is abandoned and restarted.
                        if (buffer[offset] != 0x47)
                            throw new InvalidDataException(
                                "MPEG-TS relay lost packet alignment.");

                        // The 13-bit PID is the low five bits of byte 1 followed by byte 2.
                        var pid = ((buffer[offset + 1] & 0x1F) << 8) |
                                  buffer[offset + 2];
                        // PID 0 is the PAT and 0x1000 is the PMT PID set by -mpegts_pmt_start_pid
                        // 4096; the latest copies persist across reads within one run.
                        if (pid == 0x0000)
                            latestPat = buffer.AsSpan(offset, 188).ToArray();
                        if (pid == 0x1000)
                            latestPmt = buffer.AsSpan(offset, 188).ToArray();

                        // Finds the first video packet (PID 0x100) in this chunk that starts a
                        // PES, carries a non-empty adaptation field and has its random-access flag
                        // set, which marks a keyframe; it only counts once a PAT and PMT have been
                        // seen.
                        if (startOffset < 0 &&
                            latestPat is not null && latestPmt is not null &&
                            pid == 0x100 &&
                            (buffer[offset + 1] & 0x40) != 0 &&
                            (buffer[offset + 3] & 0x20) != 0 &&
                            buffer[offset + 4] > 0 &&
                            (buffer[offset + 5] & 0x40) != 0)
                        {
                            startOffset = offset;
                            // The tables current at the keyframe are captured, so a PAT or PMT
                            // later in the same chunk does not replace this prefix.
                            startPat = latestPat;
                            startPmt = latestPmt;
                        }
                    }

                    // Less than one whole packet is available; the bytes already sit at the buffer
                    // start and are kept for the next read.
                    if (validBytes == 0)
                    {
                        carried = available;
                        continue;
                    }

                    // Copied because the read buffer is reused; all clients on this chunk share
                    // the same array.
                    var packets = buffer.AsSpan(0, validBytes).ToArray();
                    carried = available - validBytes;
                    // Moves the partial packet to the front; e.g. 160 bytes from offset 940 go to
                    // offset 0, and the next read lands after them.
                    buffer.AsSpan(validBytes, carried).CopyTo(buffer);
                    // Built lazily at most once per chunk and shared by every client that joins on
                    // it.
                    byte[]? startPacket = null;
                    foreach (var client in state.Clients.Values)
                    {
                        var outgoing = packets;
                        if (!client.HasRandomAccess)
                        {
                            // A client waiting for a keyframe receives nothing until a chunk
                            // contains one.
                            if (startOffset < 0)
                                continue;
                            if (startPacket is null)
                            {
                                // Two 188-byte table packets (376 bytes) plus the data from the
                                // keyframe to the end of the chunk; e.g. validBytes 940 with
                                // startOffset 376 gives 376 + 564 = 940 bytes.
                                startPacket = new byte[376 + validBytes - startOffset];
                                // startPat and startPmt are set together with startOffset, so both
                                // are non-null here.
                                startPat!.CopyTo(startPacket, 0);
                                startPmt!.CopyTo(startPacket, 188);
                                packets.AsSpan(startOffset)
                                    .CopyTo(startPacket.AsSpan(376));
                            }

                            outgoing = startPacket;
                            client.HasRandomAccess = true;
                        }

                        // Checked before queuing; e.g. a client already holding 31.99 MiB that
                        // would receive a 64 KiB chunk exceeds 32 MiB and is disconnected.
                        var buffered = Interlocked.Read(ref client.BufferedBytes);
                        if (buffered + outgoing.Length > MaxClientBufferedBytes)
                        {
                            var bufferedMiB = buffered / 1048576.0;
                            Log(state,
                                $"NETWORK BUFFER WARNING: remote={client.RemoteEndpoint} " +
                                $"buffered={bufferedMiB:0.0} MiB " +
                                $"limit={MaxClientBufferedBytes >> 20} MiB");
                            var reason = $"Client {client.RemoteEndpoint} remained too slow; " +
                                         $"buffered MPEG-TS exceeded " +
                                         $"{MaxClientBufferedBytes >> 20} MiB.";
                            Errors[state.ChannelId] = reason;
                            RequestClientDisconnect(
                                state,
                                client,
                                reason,
                                "CLIENT TOO SLOW");
                            // The dictionary is concurrent, so removing this client does not break
                            // the loop over its values.
                            continue;
                        }

                        // Counted before queuing so the handler's subtraction never runs ahead of
                        // the addition; if the queue is already completed the addition is undone.
                        Interlocked.Add(ref client.BufferedBytes, outgoing.Length);
                        if (!client.Queue.Writer.TryWrite(outgoing))
                            Interlocked.Add(ref client.BufferedBytes, -outgoing.Length);
                    }
                }

                // Still serving with viewers means FFmpeg's output ended on its own; its stderr
                // text, if any, is appended to the restart message.
                if (!serverToken.IsCancellationRequested && !state.Clients.IsEmpty)
                {
                    var error = await errorTask;
                    // Logged from a local, because a connecting viewer's handler may clear the
                    // error at any time.
                    var message = string.IsNullOrWhiteSpace(error)
                        ? "MPEG-TS relay stopped; reconnecting automatically."
                        : "MPEG-TS relay stopped; reconnecting automatically. " +
                          error.Trim();
                    Errors[state.ChannelId] = message;
                    Log(state, "RELAY RESTART: " + message);
                }
                else
                {
                    Errors.TryRemove(state.ChannelId, out _);
                }
                latestPat = null;
                latestPmt = null;
            }
            catch (OperationCanceledException)
            {
                // Reached when stopping cancels a wait or stderr read; a relay read timeout
                // arrives as TimeoutException instead, because the watchdog catch converts it.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as lost packet alignment or a read timeout, is recorded
                // and the relay restarts after the backoff.
                var message = "MPEG-TS relay error; reconnecting automatically. " + ex.Message;
                Errors[state.ChannelId] = message;
                Log(state, "RELAY RESTART: " + message);
            }
            finally
            {
                if (process is not null)
                {
                    // Clears the shared field only if it still holds this process, leaving it
                    // unchanged if StopUnsafe already took it.
                    Interlocked.CompareExchange(ref state.RelayProcess, null, process);
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(true);
                    }
                    catch
                    {
                        /* relay process has already stopped */
                    }
                    try
                    {
                        // Waits for exit without a token, so cleanup finishes even while the
                        // listener is stopping.
                        await process.WaitForExitAsync(CancellationToken.None);
                    }
                    catch
                    {
                        /* process has already stopped */
                    }

                    process.Dispose();
                    process = null;
                }
            }
            try
            {
                // Stopping during the backoff ends the loop instead of starting another process.
                await Task.Delay(RelayRestartBackoff, serverToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Only the caller whose TryRemove succeeds acts, so repeated requests for one client log once.
    /// The reason is set before the queue is completed and the token cancelled, so the handler's
    /// catch reports it, and cancelling also aborts a write in progress.
    /// </summary>
    private static void RequestClientDisconnect(ListenerState state,
        ClientState client, string reason, string logLabel)
    {
        if (!state.Clients.TryRemove(client.Id, out var removed))
            return;
        removed.RequestedDisconnectReason = reason;
        Log(state, $"{logLabel}: remote={removed.RemoteEndpoint} " +
                   $"buffered=" +
                   $"{Interlocked.Read(ref removed.BufferedBytes) / 1048576.0:0.0} MiB");
        removed.Queue.Writer.TryComplete();
        try
        {
            removed.Cancellation.Cancel();
        }
        catch
        {
            /* request handler has already finished */
        }
    }

    private static void Log(ListenerState state, string message)
    {
        Log(state.ChannelId, state.Port, message);
    }

    /// <summary>
    /// Uses the stored channel name, or "Channel-" followed by the channel GUID as 32 hex digits
    /// without hyphens.
    /// </summary>
    private static void Log(Guid channelId, int port, string message)
    {
        var name = ChannelNames.TryGetValue(channelId, out var value) &&
                   !string.IsNullOrWhiteSpace(value)
            ? value
            : $"Channel-{channelId:N}";
        NetworkLogs.WriteAsync(name,
            $"NETWORK channelId={channelId:N} port={port} {message}");
    }

    /// <summary>
    /// With no expected token every request is accepted. The target is resolved against a
    /// placeholder base, so both "/?token=x" and an absolute URL parse. The first parameter named
    /// token, matched case-insensitively, is unescaped; e.g. "/live?a=1&amp;token=s%20t" yields "s
    /// t", which is compared to the expected token as UTF-8 bytes with FixedTimeEquals.
    /// </summary>
    private static bool IsAuthorized(string requestTarget, string expectedToken)
    {
        if (string.IsNullOrWhiteSpace(expectedToken))
            return true;
        if (!Uri.TryCreate(new Uri("http://127.0.0.1"), requestTarget, out var uri))
            return false;

        var actualToken = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2 &&
                           pair[0].Equals("token", StringComparison.OrdinalIgnoreCase))
            .Select(pair => Uri.UnescapeDataString(pair[1]))
            .FirstOrDefault();
        // A missing or empty token value is rejected.
        if (string.IsNullOrEmpty(actualToken)) return false;

        var expected = Encoding.UTF8.GetBytes(expectedToken);
        var actual = Encoding.UTF8.GetBytes(actualToken);
        return expected.Length == actual.Length &&
               CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Writes a plain-text body of the message plus CRLF with a matching Content-Length; e.g. 403
    /// "Forbidden" gives an 11-byte body. The caller closes the connection afterwards by disposing
    /// the stream.
    /// </summary>
    private static async Task WriteStatusAsync(NetworkStream stream, int statusCode,
        string message, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes(message + "\r\n");
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {statusCode} {message}\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
    }

    private static int GetPreviewPort(Guid channelId)
    {
        return LoopbackChannelPorts.Preview(channelId);
    }

    /// <summary>
    /// Reports whether the OS lets the port bind on all interfaces right now; the listener is
    /// stopped immediately afterwards.
    /// </summary>
    private static bool IsOsPortAvailable(int port)
    {
        TcpListener? listener = null;
        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                listener?.Stop();
            }
            catch
            {
                /* listener not fully initialized */
            }
        }
    }

    /// <summary>
    /// Among the host's non-loopback IPv4 addresses, a private one is preferred, then any other;
    /// with none, or if the DNS lookup fails, loopback is returned.
    /// </summary>
    private static string GetPreferredLocalIPv4()
    {
        try
        {
            var candidates = Dns.GetHostAddresses(Dns.GetHostName())
                .Where(x => x.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(x))
                .ToList();
            return candidates.FirstOrDefault(IsPrivateIPv4)?.ToString() ??
                   candidates.FirstOrDefault()?.ToString() ??
                   IPAddress.Loopback.ToString();
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    private static bool IsPrivateIPv4(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 || bytes[0] == 127 ||
               (bytes[0] == 192 && bytes[1] == 168) ||
               (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
    }

    /// <summary>
    /// One per running channel, shared by the accept loop, the relay loop, every client handler and
    /// StopUnsafe. RelayProcess and NextClientId are fields rather than properties so Interlocked
    /// can operate on them by reference.
    /// </summary>
    private sealed class ListenerState
    {
        public required Guid ChannelId { get; init; }
        public required int Port { get; init; }
        public required TcpListener Listener { get; init; }
        public required CancellationTokenSource Cancellation { get; init; }
        public required string AccessToken { get; init; }
        public Task? AcceptLoop { get; set; }
        public Task? RelayLoop { get; set; }
        public Process? RelayProcess;
        public long NextClientId;
        /// <summary>
        /// Registered viewers keyed by Id; handlers add entries, the relay loop reads them, and
        /// RequestClientDisconnect, StopUnsafe and the handlers remove them.
        /// </summary>
        public ConcurrentDictionary<long, ClientState> Clients { get; } = new();
    }

    /// <summary>
    /// Per-viewer state shared between its request handler, which writes to the socket, and the
    /// relay loop, which feeds its queue.
    /// </summary>
    private sealed class ClientState
    {
        /// <summary>
        /// Bytes queued by the relay loop and not yet written by the handler; the relay adds and
        /// the handler subtracts, both through Interlocked.
        /// </summary>
        public long BufferedBytes;
        /// <summary>
        /// False until the client has been sent a chunk that begins at a keyframe with PAT/PMT in
        /// front; read and written only by the relay loop.
        /// </summary>
        public bool HasRandomAccess;
        /// <summary>
        /// Set before the client's cancellation is triggered, so the handler can tell a requested
        /// disconnect from a write timeout.
        /// </summary>
        public string? RequestedDisconnectReason;
        public required long Id { get; init; }
        public required TcpClient Client { get; init; }
        public required Channel<byte[]> Queue { get; init; }
        public required CancellationTokenSource Cancellation { get; init; }
        public required string RemoteEndpoint { get; init; }
        public required string RemoteAddress { get; init; }
        public DateTime ConnectedAtUtc { get; init; } = DateTime.UtcNow;
        public DateTime LastWriteCompletedUtc { get; set; } = DateTime.UtcNow;
    }
}

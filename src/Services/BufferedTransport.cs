/*
 * Plays queued segments out in real time over UDP. A caller creates a segment, starts capture on
 * an encoder process's standard output, and enqueues it. A blocking capture thread per segment
 * cuts the stream into 1316-byte datagrams stamped with clock ticks read from the transport
 * packets. One send loop takes segments in order and paces each datagram by its ticks against a
 * stopwatch. Both sides share each segment's consumed ticks and skip flag: capture stalls when it
 * runs more than three seconds ahead, and a skip makes both sides drop data.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace TVChannelStudio.App.Services;

internal sealed class BufferedTransport
{
    private const int DatagramBytes = 1316;
    private const long ClockRate = 90000;
    private readonly IPEndPoint _output;
    private readonly IPEndPoint? _health;
    private readonly CancellationToken _lifetime;
    private readonly int _bytesPerSecond;
    private readonly long _initialBufferTicks;
    /// <summary>
    /// Set by the send loop while a segment plays and cleared after it, read from other threads by
    /// SkipAsync.
    /// </summary>
    private Segment? _onAir;
    /// <summary>
    /// Capacity 1 lets at most one segment wait behind the one on air, so EnqueueAsync blocks until
    /// the loop takes the previous one.
    /// </summary>
    private readonly Channel<Segment> _segments = Channel.CreateBounded<Segment>(1);
    private readonly LocalPreviewFeed _preview = new();

    internal BufferedTransport(int videoKbps, int audioKbps, int outputPort, int? healthPort, CancellationToken lifetime, bool quickStart)
    {
        // Doubles the nominal bitrate and clamps it before converting to bytes; for 4000 + 128
        // kbps, 8,256,000 bits becomes 1,032,000 bytes per second.
        _bytesPerSecond = (int)(Math.Clamp((videoKbps + audioKbps) * 2_000L, 1_000_000, 150_000_000) / 8);
        // Prebuffer depth in 90 kHz ticks: 45,000 (half a second) with quickStart, otherwise
        // 135,000 (1.5 seconds).
        _initialBufferTicks = quickStart ? ClockRate / 2 : ClockRate * 3 / 2;
        _output = new IPEndPoint(IPAddress.Loopback, outputPort);
        _health = healthPort is { } port ? new IPEndPoint(IPAddress.Loopback, port) : null;
        _lifetime = lifetime;
        Completion = SendAsync();
    }
    internal Task Completion { get; }
    internal string OpenPreview() => _preview.Open(_lifetime);

    internal Segment CreateSegment() => new(_bytesPerSecond, _lifetime, _initialBufferTicks);

    internal async Task EnqueueAsync(Segment segment)
    {
        var queued = _segments.Writer.WriteAsync(segment, _lifetime).AsTask();
        // Racing the write against the send loop means a faulted loop surfaces its exception here
        // instead of leaving the caller waiting on a full queue.
        await await Task.WhenAny(queued, Completion).ConfigureAwait(false);
        await queued.ConfigureAwait(false);
    }

    internal void Complete() => _segments.Writer.TryComplete();
    internal async Task SkipAsync()
    {
        var segment = Volatile.Read(ref _onAir);
        if (segment is null) return;
        segment.Skip();
        var process = segment.Process;
        if (process is null) return;
        try
        {
            // Writing "q" to its input asks ffmpeg to stop encoding; exceptions from a redirected
            // stream that is missing or closed are ignored below.
            await process.StandardInput.WriteLineAsync("q");
            await process.StandardInput.FlushAsync();
        }
        catch (InvalidOperationException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Tracks due, the stopwatch second when the next datagram should leave; it carries across
    /// segments so each one starts right after the last.
    /// </summary>
    private async Task SendAsync()
    {
    using var socket = new UdpClient(AddressFamily.InterNetwork);
    var clock = Stopwatch.StartNew();
    double due = 0;
        var needsPrebuffer = true;
        await foreach (var segment in _segments.Reader.ReadAllAsync(_lifetime).ConfigureAwait(false))
        {
            if (needsPrebuffer)
            {
                // Only the first segment waits for prebuffering; later ones start as soon as the
                // loop reaches them.
                await segment.InitialBuffer.Task.WaitAsync(_lifetime).ConfigureAwait(false);
                due = clock.Elapsed.TotalSeconds;
                needsPrebuffer = false;
            }
            Volatile.Write(ref _onAir, segment);
            var started = false;
            var startedAt = due;
            await foreach (var packet in segment.Packets.Reader.ReadAllAsync(_lifetime).ConfigureAwait(false))
            {
                // Recorded before the skip check so a skipped segment still drains and releases
                // its capture thread.
                segment.MarkConsumed(packet.Ticks);
                if (segment.Skipped) continue;
                var now = clock.Elapsed.TotalSeconds;
                // The first datagram anchors the segment at the later of the planned start and
                // now, so a late segment starts immediately rather than bursting to catch up.
                if (!started) startedAt = Math.Max(due, now);
                var elapsed = packet.Ticks / (double)ClockRate;
                due = startedAt + elapsed;
                var wait = due - now;
                // Delays of 6 ms or less are skipped and the datagram goes out at once.
                if (wait > 0.006)
                    await Task.Delay(TimeSpan.FromSeconds(wait), _lifetime).ConfigureAwait(false);
                if (segment.Skipped) continue;
                if (!started)
                {
                    if (segment.OnAir is not null)
                        await segment.OnAir().ConfigureAwait(false);
                    started = true;
                }
                await socket.SendAsync(packet.Bytes.AsMemory(), _output, _lifetime).ConfigureAwait(false);
                _preview.Publish(packet.Bytes);
                if (_health is not null)
                {
                    await socket.SendAsync(packet.Bytes.AsMemory(), _health, _lifetime).ConfigureAwait(false);
                }
                // Progress reports are limited to one every quarter second of wall time.
                if (segment.Progress is not null && clock.Elapsed.TotalSeconds - segment.LastProgress > 0.25)
                {
                    segment.LastProgress = clock.Elapsed.TotalSeconds;
                    await segment.Progress(TimeSpan.FromSeconds(elapsed)).ConfigureAwait(false);
                }
            }
            Volatile.Write(ref _onAir, null);
            if (segment.Skipped)
            {
                // A skipped segment resets the schedule to now; a played one leaves a 20 ms gap
                // before the next.
                due = clock.Elapsed.TotalSeconds;
            }
            else
            {
                due += 0.02;
            }
            if (segment.Played is not null && started)
            {
                await segment.Played().ConfigureAwait(false);
            }
        }
    }

    internal sealed class Segment
    {
        private readonly CancellationToken _lifetime;
        private readonly int _capacity;
        private readonly long _initialBufferTicks;
        private int _skip;
        private long _consumed;
        /// <summary>
        /// Holds at most one signal; consumption or skip releases it to wake a capture thread
        /// stalled on backpressure.
        /// </summary>
        private readonly SemaphoreSlim _advance = new(0, 1);

        internal TaskCompletionSource InitialBuffer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task Capture { get; private set; } = Task.CompletedTask;

        internal Segment(int bytesPerSecond, CancellationToken lifetime, long initialBufferTicks)
        {
            _lifetime = lifetime;
            _initialBufferTicks = initialBufferTicks;
            // Room for about four seconds at the doubled rate, minimum 16; 1,032,000 bytes per
            // second gives 784 × 4 = 3136 datagrams.
            _capacity = Math.Max(16, bytesPerSecond / DatagramBytes * 4);
            Packets = Channel.CreateBounded<Packet>(new BoundedChannelOptions(_capacity)
            {
                SingleReader = true,
                SingleWriter = true
            });
        }

        internal Channel<Packet> Packets { get; }
        internal Process? Process { get; private set; }
        internal Func<Task>? OnAir { get; set; }
        internal Func<TimeSpan, Task>? Progress { get; set; }
        internal Func<Task>? Played { get; set; }
        internal double LastProgress { get; set; }
        internal bool Skipped => Volatile.Read(ref _skip) != 0;

        internal void Skip()
        {
            Interlocked.Exchange(ref _skip, 1);
            SignalAdvance();
        }

        internal async Task DiscardAsync()
        {
            // Completing the writer makes a capture write throw ChannelClosedException, which is
            // among the exceptions swallowed below.
            Skip();
            Packets.Writer.TryComplete();
            try { await Capture.ConfigureAwait(false); }
            catch (ChannelClosedException) { }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        internal void MarkConsumed(long ticks)
        {
            // Ticks only move forward, so a repeated or older value sends no signal.
            if (ticks <= Interlocked.Read(ref _consumed)) return;
            Interlocked.Exchange(ref _consumed, ticks);
            SignalAdvance();
        }

        private void SignalAdvance()
        {
            // The count check and the caught SemaphoreFullException both keep two racing releases
            // from failing.
            if (_advance.CurrentCount == 0) try { _advance.Release(); } catch (SemaphoreFullException) { }
        }

        internal void StartCapture(Process process)
        {
            Process = process;
            var stream = process.StandardOutput.BaseStream;
            // Runs on a dedicated long-running thread because the reads, semaphore waits and
            // channel writes all block.
            Capture = Task.Factory.StartNew(() => CapturePackets(stream),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        private void CapturePackets(Stream stream)
        {
            var datagrams = new byte[DatagramBytes * 4];
            long? baseTicks = null;
            long pcrTicks = 0;
            var buffered = 0;
            try
            {
                while (true)
                {
                    _lifetime.ThrowIfCancellationRequested();
                    // Blocks until 5264 bytes (four datagrams) arrive or the stream ends; only the
                    // final read can be short.
                    var read = stream.ReadAtLeast(datagrams, datagrams.Length, throwOnEndOfStream: false);
                    if (read == 0) break;
                    // Once skipped, the rest of this read is dropped, but the outer loop keeps
                    // reading so the encoder's output is drained until it exits.
                    for (var datagram = 0; datagram < read && !Skipped; datagram += DatagramBytes)
                    {
                        var length = Math.Min(DatagramBytes, read - datagram);
                        for (var offset = datagram; offset + 188 <= datagram + length; offset += 188)
                        {
                            var pcr = GetProgramClock(datagrams, offset);
                            if (pcr is null) continue;
                            baseTicks ??= pcr.Value;
                            // Elapsed ticks are masked to 33 bits so a clock wrap still counts
                            // forward: a base of 2^33 − 90,000 and a later 45,000 give 135,000.
                            var elapsed = (pcr.Value - baseTicks.Value) & 0x1_FFFF_FFFFL;
                            // Values of 2^32 or more are treated as a backward jump and ignored,
                            // and the maximum keeps ticks from decreasing.
                            if (elapsed < 0x1_0000_0000L) pcrTicks = Math.Max(pcrTicks, elapsed);
                        }
                        // Marks prebuffering done once ticks reach the depth or half the channel's
                        // capacity has been captured.
                        while (pcrTicks >= _initialBufferTicks || ++buffered >= _capacity / 2)
                        {
                            InitialBuffer.TrySetResult();
                            break;
                        }
                        // Stalls while capture is more than 270,000 ticks (three seconds) ahead of
                        // what the send loop has consumed.
                        while (pcrTicks - Interlocked.Read(ref _consumed) > ClockRate * 3 && !Skipped)
                            _advance.Wait(_lifetime);
                        if (Skipped) continue;

                        // The datagram is copied because the read buffer is reused, and the write
                        // blocks while the channel is full.
                        Packets.Writer.WriteAsync(new Packet(datagrams.AsSpan(datagram, length).ToArray(), pcrTicks), _lifetime).AsTask().GetAwaiter().GetResult();
                    }
                }
                Packets.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                Packets.Writer.TryComplete(ex);
                throw;
            }
            finally
            {
                // Always completes the prebuffer so the send loop never waits forever on a short
                // or failed encoder.
                InitialBuffer.TrySetResult();
            }
        }

        private static long? GetProgramClock(byte[] bytes, int offset)
        {
            // Accepts only 188-byte packets with the sync byte, an adaptation field of at least
            // seven bytes and the PCR flag; the 33-bit clock base spans bytes 6 to 10.
            if (bytes[offset] != 0x47 || (bytes[offset + 3] & 0x20) == 0 || bytes[offset + 4] < 7 || (bytes[offset + 5] & 0x10) == 0)
                return null;
            return ((long)bytes[offset + 6] << 25) | ((long)bytes[offset + 7] << 17) | ((long)bytes[offset + 8] << 9) | ((long)bytes[offset + 9] << 1) | (uint)bytes[offset + 10] >> 7;
        }
    }

    /// <summary>
    /// Ticks are the highest clock value seen in the segment up to and including this datagram,
    /// measured from its first clock.
    /// </summary>
    internal sealed record Packet(byte[] Bytes, long Ticks);
}

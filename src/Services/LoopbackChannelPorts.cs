/*
 * Gives each channel a stable port for preview and one for health, each in a fixed range, and
 * remembers the choice for the life of the process. The starting point comes from bytes of the
 * channel id, and probing moves upward, wrapping, past ports with active UDP listeners and ports
 * already handed out.
 */
using System.Net.NetworkInformation;

namespace TVChannelStudio.App.Services;

internal static class LoopbackChannelPorts
{
    private static readonly object Sync = new();
    private static readonly Dictionary<Guid, int> PreviewPorts = [];
    private static readonly Dictionary<Guid, int> HealthPorts = [];
    private static readonly HashSet<int> Reserved = [];

    /// <summary>
    /// Preview ports fall in 20000–39999, seeded from id bytes 0–1. Health ports fall in
    /// 41000–48999, seeded from bytes 2–3.
    /// </summary>
    internal static int Preview(Guid channelId) => Assign(PreviewPorts, channelId, 20000, 20000, 0);
    internal static int Health(Guid channelId) => Assign(HealthPorts, channelId, 41000, 8000, 2);

    private static int Assign(Dictionary<Guid, int> ports, Guid id, int start, int length, int byteOffset)
    {
        lock (Sync)
        {
            if (ports.TryGetValue(id, out var existing)) return existing;
            // For example, if the two bytes read as 45000, then 45000 % 20000 = 5000, and the
            // first preview candidate is 25000.
            var offset = BitConverter.ToUInt16(id.ToByteArray(), byteOffset) % length;
            var active = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(endpoint => endpoint.Port).ToHashSet();
            for (var index = 0; index < length; index++)
            {
                var candidate = start + (offset + index) % length;
                // Reserved is shared by both maps, so no port goes to two channels or to both
                // roles.
                if (active.Contains(candidate) || !Reserved.Add(candidate)) continue;
                ports[id] = candidate;
                return candidate;
            }
        }
        throw new InvalidOperationException("No private UDP port is available for the channel.");
    }
}

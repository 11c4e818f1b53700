/*
 * Probe result per vendor: whether its encoder passed a test encode, and a status or error
 * message.
 */
namespace TVChannelStudio.App.Services;

public sealed record FfmpegCapabilities(
    bool NvidiaNvenc,
    bool IntelQsv,
    bool AmdAmf,
    string NvidiaDetails,
    string IntelDetails,
    string AmdDetails);

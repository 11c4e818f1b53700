namespace TVChannelStudio.App.Models;

public sealed class LicenseValidationResult
{
    public bool Valid { get; init; }
    public string? Error { get; init; }
    public string? CustomerName { get; init; }
    public DateTime? ExpiresAt { get; init; }
}

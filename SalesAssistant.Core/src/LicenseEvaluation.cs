namespace SalesAssistant.Core;

/// <summary>The outcome of a licence check: the status, the kind ("Full" or "Trial") and, for a trial, when it ends.</summary>
public sealed record LicenseEvaluation(DeviceBindingStatus Status, string? Kind = null, DateTimeOffset? ExpiresAt = null, int RemainingDays = 0)
{
    public bool Allowed => Status == DeviceBindingStatus.Allowed;
}

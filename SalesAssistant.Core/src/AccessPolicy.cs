namespace SalesAssistant.Core;

/// <summary>Runs the program's licence check before each library access.</summary>
public static class AccessPolicy
{
    public static Action? BeforeAccess { get; set; }
    public static void Demand() => BeforeAccess?.Invoke();
}

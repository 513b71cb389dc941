namespace SalesAssistant.Core;

/// <summary>Thrown when the library is used while the licence does not allow it.</summary>
public sealed class LicenseRequiredException() : Exception(TextCatalog.Get("Activation is required to continue."));

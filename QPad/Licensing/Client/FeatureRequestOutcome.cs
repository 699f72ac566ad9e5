namespace QPad.Licensing.Client;

/// <summary>
/// Outcome of a customer-initiated feature request.
/// </summary>
public sealed record FeatureRequestOutcome(bool Success, string Message);

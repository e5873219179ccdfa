namespace MELVARIO.Shared.Logging;

/// <summary>The parsed header line of one log segment.</summary>
public sealed record LogEnvelopeHeader(
    int Version,
    string ContentAlgorithm,
    string WrapAlgorithm,
    string KeyId,
    string WrappedKeyBase64);

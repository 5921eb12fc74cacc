/*
 * Immutable record reporting pairing and pull flags, network-error status, error code/message and
 * optional pull outcome.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

public sealed record CloudLoginBootstrapResult(
    bool Paired,
    bool Pulled,
    bool IsNetworkError,
    string? ErrorCode,
    string? ErrorMessage,
    CloudPullOutcome? PullOutcome = null);

/*
 * Immutable records for panel recovery state: a top-level hint tied to a host and an owner process
 * ID and start time holds two paid-workflow hints, for generation and conversion, and one import
 * hint, while two small records pair a file name with either a loaded hint or an issue code and
 * message.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanritor.HostUi;

/// <summary>Non-secret paid-workflow state only.</summary>
public sealed record LanritorPanelPaidRecoveryHint(
    string? OperationId,
    bool DispatchAttempted,
    string? TaskId,
    string JournalState,
    bool TaskIdDurable,
    bool CanResumeCreation);

/// <summary>
/// Import-workflow state; every field except the three flags may be null.
/// </summary>
public sealed record LanritorPanelImportRecoveryHint(
    string? OperationId,
    string? ConversionTaskId,
    string? Name,
    string? ImportMode,
    bool ApplyMaterials,
    bool DispatchAttempted,
    bool ReceiptKnown);

/// <summary>Durable per-process panel-screen recovery hint. Never contains selector or request data.</summary>
public sealed record LanritorPanelRecoveryHint(
    int SchemaVersion,
    string RecoveryId,
    string Host,
    int OwnerProcessId,
    DateTimeOffset OwnerProcessStartedAtUtc,
    string? DocumentSessionId,
    DateTimeOffset UpdatedAtUtc,
    LanritorPanelPaidRecoveryHint Generation,
    LanritorPanelPaidRecoveryHint Conversion,
    LanritorPanelImportRecoveryHint Import);

/// <summary>
/// Keeps the file name beside the hint it belongs to.
/// </summary>
public sealed record LoadedLanritorPanelRecoveryHint(string FileName, LanritorPanelRecoveryHint Hint);
/// <summary>
/// Reports a problem against a file name rather than a hint.
/// </summary>
public sealed record LanritorPanelRecoveryIssue(string FileName, string Code, string Message);

using System.Diagnostics.CodeAnalysis;

namespace Lanritor.Bridge;

/// <summary>The host program and the session id of its open document.</summary>
public sealed record HostContextReceipt(string Host, string DocumentSessionId);

/// <summary>Whether an API key is set and whether the generation service accepts it.</summary>
public sealed record HostControlCredentialStatusReceipt(bool Configured, bool Accepted);

/// <summary>A text-to-model task, planned before it is dispatched.</summary>
public sealed record PreparedTextGeneration(string OperationId, string DocumentSessionId, string Prompt);

/// <summary>An image-to-model task, planned before it is dispatched.</summary>
public sealed record PreparedImageGeneration(string OperationId, string DocumentSessionId, string ImagePath);

/// <summary>The task a text-to-model operation created.</summary>
public sealed record HostControlTextTaskCreationReceipt(string OperationId, string TaskId);

/// <summary>The task an image-to-model operation created.</summary>
public sealed record HostControlImageTaskCreationReceipt(string OperationId, string TaskId);

/// <summary>The journaled state of one paid creation operation.</summary>
public sealed record HostControlOperationStatusReceipt(
    string OperationId,
    string Kind,
    string State,
    string? SourceTaskId,
    string? CreatedTaskId,
    bool TaskIdDurable,
    bool MayHaveCreatedRemoteTask,
    bool CanResumeCreation,
    bool OperationInProgress,
    string? FailureStage);

/// <summary>A task's type and status as the generation service reports them.</summary>
public sealed record HostControlTaskStatusReceipt(string TaskId, string Type, string Status);

/// <summary>An OBJ conversion of a finished generation task, planned before it is dispatched.</summary>
public sealed record PreparedObjConversion(string OperationId, string SourceTaskId);

/// <summary>The conversion task an OBJ conversion operation created.</summary>
public sealed record HostControlObjConversionCreationReceipt(
    string OperationId, string SourceTaskId, string ConversionTaskId, string Format);

/// <summary>
/// A planned import into the open document. <see cref="ConversionTaskId"/> is the task whose output
/// is imported: the conversion task, or the generation task for a direct GLB.
/// </summary>
public sealed record PreparedObjImport(
    string OperationId,
    string ConversionTaskId,
    string DocumentSessionId,
    string ArtifactFormat,
    string ImportMode,
    bool IsDirectGlb);

/// <summary>The host's answer to an import request.</summary>
public sealed record HostImportReceipt(
    string Host,
    string IdempotencyKey,
    string DocumentSessionId,
    string ImportMode,
    string CreatedId,
    string TransactionStatus);

/// <summary>Task ids as the generation service issues them.</summary>
public static class LanritorTaskId
{
    /// <summary>A task id is a GUID in its lower-case "D" form.</summary>
    public static bool IsValid([NotNullWhen(true)] string? taskId) =>
        Guid.TryParseExact(taskId, "D", out var id) && string.Equals(taskId, id.ToString("D"), StringComparison.Ordinal);
}

/*
 * Holds an immutable snapshot of a host panel's three-stage workflow: a text or image model
 * generation, an OBJ conversion of that generated task, and an import of the resulting artifact
 * into the host document. Each stage is tracked by a prepared plan, a dispatch-attempted flag, a
 * creation receipt and operation or task status receipts, and the computed properties derive from
 * them which stages may be dispatched, retried, imported or reset. Reset and import checks
 * cross-check operation ids, task ids, kinds and source links between these records and treat any
 * disagreement as blocking. Import verification also re-runs the generation checks, and the
 * conversion checks unless the import is a direct GLB.
 */
using System;
using Lanritor.Bridge;

namespace Lanritor.HostUi;

/// <summary>
/// The last two parameters are optional, so Initial passes 21 of the 22 values and LastErrorCode
/// takes its null default.
/// </summary>
public sealed record LanritorPanelState(
    bool Connected,
    bool Busy,
    HostContextReceipt? Context,
    HostControlCredentialStatusReceipt? CredentialStatus,
    PreparedTextGeneration? PreparedGeneration,
    PreparedImageGeneration? PreparedImageGeneration,
    bool GenerationDispatchAttempted,
    HostControlTextTaskCreationReceipt? GenerationReceipt,
    HostControlImageTaskCreationReceipt? ImageGenerationReceipt,
    HostControlOperationStatusReceipt? GenerationOperationStatus,
    HostControlTaskStatusReceipt? GenerationStatus,
    PreparedObjConversion? PreparedConversion,
    bool ConversionDispatchAttempted,
    HostControlObjConversionCreationReceipt? ConversionReceipt,
    HostControlOperationStatusReceipt? ConversionOperationStatus,
    HostControlTaskStatusReceipt? ConversionStatus,
    PreparedObjImport? PreparedImport,
    bool ImportDispatchAttempted,
    LanritorPanelImportReceipt? ImportReceipt,
    string? LastError,
    string? ImportFailureCode = null,
    string? LastErrorCode = null)
{
    /// <summary>
    /// Disconnected, idle and empty; tracing the checks below, this state has no workflow state and
    /// CanResetWorkflow is true.
    /// </summary>
    public static LanritorPanelState Initial { get; } = new(
        false,
        false,
        null,
        null,
        null,
        null,
        false,
        null,
        null,
        null,
        null,
        null,
        false,
        null,
        null,
        null,
        null,
        false,
        null,
        null,
        null);

    /// <summary>
    /// Counts only plans, dispatch flags, receipts and statuses of the three stages; connection,
    /// busy, context, credential and error fields never make a workflow.
    /// </summary>
    public bool HasWorkflowState =>
        PreparedGeneration is not null ||
        PreparedImageGeneration is not null ||
        GenerationDispatchAttempted ||
        GenerationReceipt is not null ||
        ImageGenerationReceipt is not null ||
        GenerationOperationStatus is not null ||
        GenerationStatus is not null ||
        PreparedConversion is not null ||
        ConversionDispatchAttempted ||
        ConversionReceipt is not null ||
        ConversionOperationStatus is not null ||
        ConversionStatus is not null ||
        PreparedImport is not null ||
        ImportDispatchAttempted ||
        ImportReceipt is not null;

    /// <summary>
    /// A paid dispatch is unresolved when it was attempted but left no receipt or durable task id
    /// and was not cleanly rejected. Generation checks for a receipt operation id from either
    /// receipt type, while conversion only needs a receipt to exist.
    /// </summary>
    public bool HasUnresolvedPaidDispatch =>
        (GenerationDispatchAttempted && GenerationReceiptOperationId is null &&
            GenerationOperationStatus?.TaskIdDurable != true &&
            !IsDefinitiveRequestRejection(GenerationOperationStatus)) ||
        (ConversionDispatchAttempted && ConversionReceipt is null &&
            ConversionOperationStatus?.TaskIdDurable != true &&
            !IsDefinitiveRequestRejection(ConversionOperationStatus));

    public bool HasUnresolvedDispatch =>
        HasUnresolvedPaidDispatch || HasUnresolvedImport;

    /// <summary>
    /// After an import attempt, only a fully verified terminal receipt resolves it; without an
    /// attempt, any stored receipt is itself treated as unresolved.
    /// </summary>
    public bool HasUnresolvedImport =>
        ImportDispatchAttempted
            ? !HasVerifiedTerminalImportReceipt
            : ImportReceipt is not null;

    public bool HasVerifiedTerminalImportReceipt => IsVerifiedTerminalImportReceipt();

    /// <summary>
    /// True when a generation or conversion chain is inconsistent or its task has no matching known
    /// terminal status.
    /// </summary>
    public bool HasUnconfirmedTerminalPaidTask =>
        IsGenerationResetBlocked() || IsConversionResetBlocked();

    /// <summary>
    /// On the empty Initial state both parts are false, so a reset is allowed.
    /// </summary>
    public bool CanResetWorkflow => !HasUnresolvedDispatch && !HasUnconfirmedTerminalPaidTask;

    /// <summary>
    /// Unlike HasWorkflowState, plans that were only prepared and never dispatched do not bind the
    /// workflow to a credential.
    /// </summary>
    public bool HasCredentialBoundWorkflow =>
        GenerationDispatchAttempted ||
        GenerationReceipt is not null ||
        ImageGenerationReceipt is not null ||
        GenerationOperationStatus is not null ||
        GenerationStatus is not null ||
        ConversionDispatchAttempted ||
        ConversionReceipt is not null ||
        ConversionOperationStatus is not null ||
        ConversionStatus is not null ||
        ImportDispatchAttempted ||
        ImportReceipt is not null;

    /// <summary>
    /// Same value as HasCredentialBoundWorkflow under a second name.
    /// </summary>
    public bool RequiresCredentialRecovery => HasCredentialBoundWorkflow;

    /// <summary>
    /// An operation status counts only when it marks its created task id as durable.
    /// </summary>
    public bool HasDurableGenerationTask =>
        GenerationReceipt is not null ||
        ImageGenerationReceipt is not null ||
        (GenerationOperationStatus?.TaskIdDurable ?? false);

    /// <summary>
    /// Exact ordinal match on two error codes; other codes or different casing do not count.
    /// </summary>
    public bool HasCredentialRefreshFailure =>
        string.Equals(LastErrorCode, "credential_invalid", StringComparison.Ordinal) ||
        string.Equals(LastErrorCode, "credential_rejected", StringComparison.Ordinal);

    /// <summary>
    /// A definitive rejection blocks re-dispatching the same prepared plan, just as a durable task
    /// does.
    /// </summary>
    public bool CanDispatchPreparedGeneration =>
        (PreparedGeneration is not null || PreparedImageGeneration is not null) &&
        !HasDurableGenerationTask && !IsDefinitiveRequestRejection(GenerationOperationStatus);

    public bool GenerationRetryRequired =>
        CanDispatchPreparedGeneration && GenerationDispatchAttempted;

    /// <summary>
    /// A missing operation status means retry is required but not allowed.
    /// </summary>
    public bool GenerationRetryAllowed =>
        GenerationRetryRequired &&
        (GenerationOperationStatus?.CanResumeCreation ?? false);

    public bool HasDurableConversionTask =>
        ConversionReceipt is not null ||
        (ConversionOperationStatus?.TaskIdDurable ?? false);

    public bool CanDispatchPreparedConversion =>
        PreparedConversion is not null && !HasDurableConversionTask &&
        !IsDefinitiveRequestRejection(ConversionOperationStatus);

    public bool ConversionRetryRequired =>
        CanDispatchPreparedConversion && ConversionDispatchAttempted;

    public bool ConversionRetryAllowed =>
        ConversionRetryRequired &&
        (ConversionOperationStatus?.CanResumeCreation ?? false);

    /// <summary>
    /// Every field must show that nothing was created and nothing is pending; any single sign of a
    /// possible remote task makes the rejection non-definitive.
    /// </summary>
    internal static bool IsDefinitiveRequestRejection(
        HostControlOperationStatusReceipt? status)
    {
        return status is not null &&
            status.State == "request_rejected" &&
            status.CreatedTaskId is null &&
            !status.TaskIdDurable &&
            !status.MayHaveCreatedRemoteTask &&
            !status.CanResumeCreation &&
            !status.OperationInProgress &&
            status.FailureStage is null;
    }

    private bool IsGenerationResetBlocked()
    {
        var plan = PreparedGeneration;
        var imagePlan = PreparedImageGeneration;
        var expectedOperationId = PreparedGenerationOperationId;
        var receipt = GenerationReceipt;
        var imageReceipt = ImageGenerationReceipt;
        var status = GenerationOperationStatus;
        // When both receipt types are present, the text receipt's ids take precedence.
        var receiptTaskId = receipt?.TaskId ?? imageReceipt?.TaskId;
        var receiptOperationId = receipt?.OperationId ?? imageReceipt?.OperationId;
        // A receipt blocks reset unless a plan exists with the same operation id and the receipt
        // carries a valid task id.
        if (receiptOperationId is not null &&
            (expectedOperationId is null ||
                !string.Equals(receiptOperationId, expectedOperationId, StringComparison.Ordinal) ||
                !LanritorTaskId.IsValid(receiptTaskId)))
        {
            return true;
        }

        // A status's created task id is used only once it is durable.
        var statusTaskId = status?.TaskIdDurable == true ? status.CreatedTaskId : null;
        // A null status passes this check; otherwise its kind must match whichever plan exists, so
        // a status with no plan fails.
        var statusKindMatches = status is null ||
            (plan is not null &&
                string.Equals(status.Kind, "text_task_creation", StringComparison.Ordinal)) ||
            (imagePlan is not null &&
                string.Equals(status.Kind, "image_task_creation", StringComparison.Ordinal));
        // A generation status must not carry a SourceTaskId, and a durable task id must be valid
        // and agree with the receipt's task id when both are known.
        if (status is not null &&
            (expectedOperationId is null ||
                !string.Equals(status.OperationId, expectedOperationId, StringComparison.Ordinal) ||
                !statusKindMatches ||
                status.SourceTaskId is not null ||
                (status.TaskIdDurable &&
                    (!LanritorTaskId.IsValid(statusTaskId) ||
                    (receiptTaskId is not null && statusTaskId is not null &&
                    !string.Equals(receiptTaskId, statusTaskId, StringComparison.Ordinal))))))
        {
            return true;
        }

        // With ids verified, the receipt's task id is preferred and the durable status id is the
        // fallback.
        var taskId = receiptTaskId ?? statusTaskId;
        return IsTaskTerminalUnconfirmed(
            taskId,
            GenerationStatus,
            imagePlan is not null ? "image_to_model" : "text_to_model");
    }

    private bool IsConversionResetBlocked()
    {
        var plan = PreparedConversion;
        var receipt = ConversionReceipt;
        var status = ConversionOperationStatus;
        var generationTaskId = GetDurableGenerationTaskId();
        // A conversion plan must point at the current durable generation task; if that task is
        // missing or different, reset is blocked.
        if (plan is not null &&
            (!LanritorTaskId.IsValid(generationTaskId) ||
                !string.Equals(plan.SourceTaskId, generationTaskId, StringComparison.Ordinal)))
        {
            return true;
        }

        // A receipt must match the plan's operation and source ids, carry a valid conversion task
        // id and report exactly "OBJ" as its format.
        if (receipt is not null &&
            (plan is null ||
                !string.Equals(receipt.OperationId, plan.OperationId, StringComparison.Ordinal) ||
                !LanritorTaskId.IsValid(plan.SourceTaskId) ||
                !string.Equals(receipt.SourceTaskId, plan.SourceTaskId, StringComparison.Ordinal) ||
                !LanritorTaskId.IsValid(receipt.ConversionTaskId) ||
                !string.Equals(receipt.Format, "OBJ", StringComparison.Ordinal)))
        {
            return true;
        }

        var conversionTaskId = status?.TaskIdDurable == true ? status.CreatedTaskId : null;
        // Any conversion status must match the plan's operation, kind and source task, and a
        // durable task id must be valid and agree with the receipt's.
        if (status is not null &&
            (plan is null ||
                !string.Equals(status.OperationId, plan.OperationId, StringComparison.Ordinal) ||
                !string.Equals(status.Kind, "obj_conversion_creation", StringComparison.Ordinal) ||
                !string.Equals(status.SourceTaskId, plan.SourceTaskId, StringComparison.Ordinal) ||
                (status.TaskIdDurable &&
                    (!LanritorTaskId.IsValid(conversionTaskId) ||
                    (receipt?.ConversionTaskId is not null &&
                        conversionTaskId is not null &&
                    !string.Equals(
                        receipt.ConversionTaskId,
                        conversionTaskId,
                        StringComparison.Ordinal))))))
        {
            return true;
        }

        var taskId = receipt?.ConversionTaskId ?? conversionTaskId;
        return IsTaskTerminalUnconfirmed(taskId, ConversionStatus, "convert_model");
    }

    /// <summary>
    /// With no expected task, reset is blocked only by a leftover task status; otherwise the status
    /// must match the task id and type and be a known terminal state.
    /// </summary>
    private static bool IsTaskTerminalUnconfirmed(
        string? expectedTaskId,
        HostControlTaskStatusReceipt? status,
        string expectedTaskType)
    {
        if (expectedTaskId is null) return status is not null;
        return !LanritorTaskId.IsValid(expectedTaskId) ||
            status is null ||
            !LanritorTaskId.IsValid(status.TaskId) ||
            !string.Equals(expectedTaskId, status.TaskId, StringComparison.Ordinal) ||
            !string.Equals(status.Type, expectedTaskType, StringComparison.Ordinal) ||
            !IsKnownTerminalTaskStatus(status.Status);
    }

    private bool IsVerifiedTerminalImportReceipt()
    {
        var plan = PreparedImport;
        var receipt = ImportReceipt;
        // Direct GLB imports take their expected source from the generation task and all others
        // from the conversion task, so plan.ConversionTaskId holds the generation task id for
        // direct GLB.
        var expectedSourceTaskId = plan?.IsDirectGlb == true
            ? GetDurableGenerationTaskId()
            : GetDurableConversionTaskId();
        // A plan mode of "native" is expected to come back as "instance" in the host receipt; any
        // other mode must match exactly.
        var expectedImportMode = plan?.ImportMode == "native"
            ? "instance" : plan?.ImportMode;
        // The context host must be exactly "rhino", and the receipt must echo the plan's operation
        // id as its idempotency key and its document session.
        return plan is not null && receipt is not null &&
            Context is not null &&
            string.Equals(Context.Host, "rhino", StringComparison.Ordinal) &&
            string.Equals(receipt.HostReceipt.Host, Context.Host, StringComparison.Ordinal) &&
            LanritorTaskId.IsValid(plan.ConversionTaskId) &&
            LanritorTaskId.IsValid(expectedSourceTaskId) &&
            string.Equals(
                plan.ConversionTaskId, expectedSourceTaskId, StringComparison.Ordinal) &&
            string.Equals(receipt.OperationId, plan.OperationId, StringComparison.Ordinal) &&
            string.Equals(
                receipt.SourceTaskId, plan.ConversionTaskId, StringComparison.Ordinal) &&
            string.Equals(
                receipt.ArtifactFormat, plan.ArtifactFormat, StringComparison.Ordinal) &&
            string.Equals(
                receipt.HostReceipt.IdempotencyKey, plan.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                receipt.HostReceipt.DocumentSessionId, plan.DocumentSessionId,
                StringComparison.Ordinal) &&
            string.Equals(
                receipt.HostReceipt.ImportMode, expectedImportMode,
                StringComparison.Ordinal) &&
            Guid.TryParseExact(
                receipt.HostReceipt.CreatedId, "D", out var createdId) &&
            string.Equals(
                receipt.HostReceipt.CreatedId, createdId.ToString("D"),
                StringComparison.Ordinal) &&
            (plan.IsDirectGlb
                ? !IsGenerationResetBlocked()
                : !IsGenerationResetBlocked() && !IsConversionResetBlocked()) &&
            receipt.HostReceipt.TransactionStatus is "committed" or "already_exists";
    }

    /// <summary>
    /// A text receipt's id comes first, then an image receipt's, then a durable operation status
    /// id.
    /// </summary>
    private string? GetDurableGenerationTaskId() =>
        GenerationReceipt?.TaskId ??
        ImageGenerationReceipt?.TaskId ??
        (GenerationOperationStatus?.TaskIdDurable == true
            ? GenerationOperationStatus.CreatedTaskId
            : null);

    /// <summary>
    /// Uses the same precedence as GetDurableGenerationTaskId.
    /// </summary>
    public string? GenerationTaskId => GenerationReceipt?.TaskId ??
        ImageGenerationReceipt?.TaskId ??
        (GenerationOperationStatus?.TaskIdDurable == true
            ? GenerationOperationStatus.CreatedTaskId : null);

    public string? PreparedGenerationOperationId =>
        PreparedGeneration?.OperationId ?? PreparedImageGeneration?.OperationId;

    public string? PreparedGenerationDocumentSessionId =>
        PreparedGeneration?.DocumentSessionId ?? PreparedImageGeneration?.DocumentSessionId;

    public bool PreparedGenerationIsImage => PreparedImageGeneration is not null;

    /// <summary>
    /// With no image plan, including no plan at all, this and PreparedGenerationTaskType report the
    /// text values.
    /// </summary>
    public string? PreparedGenerationOperationKind =>
        PreparedGenerationIsImage ? "image_task_creation" : "text_task_creation";

    public string? PreparedGenerationTaskType =>
        PreparedGenerationIsImage ? "image_to_model" : "text_to_model";

    public string? GenerationReceiptOperationId =>
        GenerationReceipt?.OperationId ?? ImageGenerationReceipt?.OperationId;

    /// <summary>
    /// The receipt's conversion task id wins over a durable status id.
    /// </summary>
    private string? GetDurableConversionTaskId() =>
        ConversionReceipt?.ConversionTaskId ??
        (ConversionOperationStatus?.TaskIdDurable == true
            ? ConversionOperationStatus.CreatedTaskId
            : null);

    private static bool IsKnownTerminalTaskStatus(string? status)
    {
        // Trims and lowercases first, so " Success " counts as terminal, while null or any other
        // state does not.
        var normalized = status?.Trim().ToLowerInvariant();
        return normalized is "success" or "failed" or "cancelled" or "banned" or "expired";
    }

    /// <summary>
    /// A stored receipt or a pending manual review stops further import dispatch.
    /// </summary>
    public bool CanDispatchPreparedImport =>
        PreparedImport is not null && ImportReceipt is null && !ImportRequiresManualReview;

    public bool ImportRetryRequired => CanDispatchPreparedImport && ImportDispatchAttempted;

    /// <summary>
    /// Manual review applies only when an attempt ended with no receipt and the failure code
    /// "mutation_state_uncertain".
    /// </summary>
    public bool ImportRequiresManualReview =>
        ImportDispatchAttempted && ImportReceipt is null &&
        string.Equals(ImportFailureCode, "mutation_state_uncertain", StringComparison.Ordinal);
}

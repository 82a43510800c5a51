using Lanritor.Bridge;
using Lanritor.HostUi;

namespace Lanritor.Tests;

public sealed class PanelStateTests
{
    private const string Session = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private const string OperationId = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
    private const string TaskId = "9b2a4d6e-1c3f-4e5a-8b7d-0e1f2a3b4c5d";
    private const string ConversionTaskId = "2d1e4f60-5a7b-4c8d-9e0f-1a2b3c4d5e6f";
    private const string ImportId = "a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d";

    private static readonly LanritorPanelState Attempted = LanritorPanelState.Initial with
    {
        PreparedGeneration = new(OperationId, Session, "a chair"),
        GenerationDispatchAttempted = true,
    };

    private static readonly HostControlOperationStatusReceipt Rejected =
        new(OperationId, "text_task_creation", "request_rejected", null, null, false, false, false, false, null);

    private static readonly LanritorPanelState Converted = Attempted with
    {
        Context = new("rhino", Session),
        GenerationReceipt = new(OperationId, TaskId),
        GenerationStatus = new(TaskId, "text_to_model", "success"),
        PreparedConversion = new(OperationId, TaskId),
        ConversionDispatchAttempted = true,
        ConversionReceipt = new(OperationId, TaskId, ConversionTaskId, "OBJ"),
        ConversionStatus = new(ConversionTaskId, "convert_model", "success"),
        PreparedImport = new(ImportId, ConversionTaskId, Session, "OBJ", "native", false),
        ImportDispatchAttempted = true,
    };

    private static readonly HostImportReceipt Committed =
        new("rhino", ImportId, Session, "instance", ImportId, "committed");

    [Fact]
    public void DispatchWithoutReceiptBlocksResetUntilRejectionIsDefinitive()
    {
        Assert.False(Attempted.CanResetWorkflow);
        Assert.True((Attempted with { GenerationOperationStatus = Rejected }).CanResetWorkflow);
        Assert.False((Attempted with
        {
            GenerationOperationStatus = Rejected with { MayHaveCreatedRemoteTask = true },
        }).CanResetWorkflow);
    }

    [Fact]
    public void RetryIsAllowedOnlyWhenCreationCanResume()
    {
        var failed = Rejected with { State = "dispatch_failed", FailureStage = "dispatch" };
        Assert.False((Attempted with { GenerationOperationStatus = failed }).GenerationRetryAllowed);
        Assert.True((Attempted with
        {
            GenerationOperationStatus = failed with { CanResumeCreation = true },
        }).GenerationRetryAllowed);
    }

    [Fact]
    public void DurableTaskIdForbidsSecondDispatch()
    {
        Assert.True(Attempted.CanDispatchPreparedGeneration);
        Assert.False((Attempted with
        {
            GenerationOperationStatus = Rejected with
            {
                State = "created",
                CreatedTaskId = TaskId,
                TaskIdDurable = true,
            },
        }).CanDispatchPreparedGeneration);
    }

    [Fact]
    public void ResetWaitsForTerminalStatusOfThePlannedTask()
    {
        var received = Attempted with { GenerationReceipt = new(OperationId, TaskId) };
        Assert.False(received.CanResetWorkflow);
        Assert.True((received with { GenerationStatus = new(TaskId, "text_to_model", " Success ") })
            .CanResetWorkflow);
        Assert.False((received with { GenerationStatus = new(ConversionTaskId, "text_to_model", "success") })
            .CanResetWorkflow);
        Assert.False((received with { GenerationStatus = new(TaskId, "convert_model", "success") })
            .CanResetWorkflow);
        Assert.False((received with
        {
            GenerationReceipt = new(ImportId, TaskId),
            GenerationStatus = new(TaskId, "text_to_model", "success"),
        }).CanResetWorkflow);
    }

    [Fact]
    public void OnlyAFullyVerifiedImportReceiptResolvesTheImport()
    {
        var imported = Converted with { ImportReceipt = new(ImportId, ConversionTaskId, "OBJ", Committed) };
        Assert.False(imported.HasUnresolvedImport);
        Assert.True(imported.CanResetWorkflow);
        Assert.True((imported with
        {
            ImportReceipt = imported.ImportReceipt with { HostReceipt = Committed with { ImportMode = "native" } },
        }).HasUnresolvedImport);
    }

    [Fact]
    public void UncertainImportIsHeldForManualReview()
    {
        var uncertain = Converted with { ImportFailureCode = "mutation_state_uncertain" };
        Assert.True(uncertain.ImportRequiresManualReview);
        Assert.False(uncertain.CanDispatchPreparedImport);
        Assert.True((uncertain with { ImportFailureCode = "request_rejected" }).ImportRetryRequired);
    }

    [Theory]
    [InlineData("credential_invalid", true)]
    [InlineData("credential_rejected", true)]
    [InlineData("Credential_Rejected", false)]
    public void OnlyTheExactCredentialCodesAreRefreshFailures(string code, bool expected) =>
        Assert.Equal(expected, (LanritorPanelState.Initial with { LastErrorCode = code }).HasCredentialRefreshFailure);
}

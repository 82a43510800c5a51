using Lanritor.Bridge;

namespace Lanritor.HostUi;

/// <summary>The outcome of one model import: the operation, its source task and the host's answer.</summary>
public sealed record LanritorPanelImportReceipt(
    string OperationId,
    string SourceTaskId,
    string ArtifactFormat,
    HostImportReceipt HostReceipt);

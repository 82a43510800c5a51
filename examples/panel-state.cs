#:project ../LanritorHostUi/LanritorHostUi.csproj
// Walks one text generation through the panel's workflow state.
using Lanritor.HostUi;

var operationId = Guid.NewGuid().ToString("D");
var taskId = Guid.NewGuid().ToString("D");
var state = LanritorPanelState.Initial with
{
    PreparedGeneration = new(operationId, Guid.NewGuid().ToString("D"), "a wooden chair"),
};
Print("prepared", state);
state = state with { GenerationDispatchAttempted = true };
Print("dispatch attempted, no receipt", state);
state = state with { GenerationReceipt = new(operationId, taskId) };
Print("receipt with a task id", state);
state = state with { GenerationStatus = new(taskId, "text_to_model", "success") };
Print("terminal task status", state);

static void Print(string step, LanritorPanelState state) => Console.WriteLine(
    $"{step,-32} CanDispatchPreparedGeneration={state.CanDispatchPreparedGeneration} " +
    $"CanResetWorkflow={state.CanResetWorkflow}");

using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Lanritor.Bridge;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Lanritor.Mcp;

/// <summary>
/// The Lanritor tools. Each paid creation is journaled under its operation id before the request
/// leaves, so that no task is created twice or forgotten.
/// </summary>
[McpServerToolType]
public sealed class LanritorTools(LanritorMcpSettings settings, HttpClient http)
{
    private const string Resume = " The same operationId again answers the recorded task without paying twice.";

    private static readonly JsonSerializerOptions Wire =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    [McpServerTool, Description("Reports the host program and the session id of its open document.")]
    public async Task<HostContextReceipt> GetHostContext(CancellationToken cancellationToken = default)
    {
        var context = await http.GetFromJsonAsync<HostContextReceipt>(
            $"{settings.HostUrl}/context", Wire, cancellationToken);
        return new HostContextReceipt(settings.Host, context!.DocumentSessionId);
    }

    [McpServerTool, Description("Reports whether an API key is set and the generation service accepts it.")]
    public async Task<HostControlCredentialStatusReceipt> GetCredentialStatus(
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(settings.ApiKey)) return new(false, false);
        using var response = await http.SendAsync(ServiceRequest(HttpMethod.Get, "/v1/account"), cancellationToken);
        return new(true, response.IsSuccessStatusCode);
    }

    [McpServerTool, Description("Creates a paid text-to-model task." + Resume)]
    public async Task<HostControlTextTaskCreationReceipt> CreateTextTask(
        string prompt, string? operationId = null, CancellationToken cancellationToken = default)
    {
        RequireApiKey();
        var context = await GetHostContext(cancellationToken);
        var plan = new PreparedTextGeneration(NewOperationId(operationId), context.DocumentSessionId, prompt);
        var status = await DispatchAsync(
            plan.OperationId, "text_task_creation", null, new { type = "text_to_model", plan.Prompt }, cancellationToken);
        return new(status.OperationId, status.CreatedTaskId!);
    }

    [McpServerTool, Description("Creates a paid image-to-model task from an image file." + Resume)]
    public async Task<HostControlImageTaskCreationReceipt> CreateImageTask(
        string imagePath, string? operationId = null, CancellationToken cancellationToken = default)
    {
        RequireApiKey();
        var context = await GetHostContext(cancellationToken);
        var plan = new PreparedImageGeneration(NewOperationId(operationId), context.DocumentSessionId, imagePath);
        var image = Convert.ToBase64String(await File.ReadAllBytesAsync(plan.ImagePath, cancellationToken));
        var status = await DispatchAsync(
            plan.OperationId, "image_task_creation", null, new { type = "image_to_model", image }, cancellationToken);
        return new(status.OperationId, status.CreatedTaskId!);
    }

    [McpServerTool, Description("Reports the journaled state of a paid creation operation.")]
    public HostControlOperationStatusReceipt GetOperationStatus(string operationId) =>
        ReadJournal(JournalPath(operationId)) ??
        throw new McpException($"operation_not_found: no operation {operationId} is journaled.");

    [McpServerTool, Description("Reports a generation task's type and status.")]
    public async Task<HostControlTaskStatusReceipt> GetTaskStatus(
        string taskId, CancellationToken cancellationToken = default)
    {
        RequireApiKey();
        RequireTaskId(taskId);
        using var response = await http.SendAsync(
            ServiceRequest(HttpMethod.Get, $"/v1/tasks/{taskId}"), cancellationToken);
        ThrowIfRefused(response);
        return (await response.Content.ReadFromJsonAsync<HostControlTaskStatusReceipt>(Wire, cancellationToken))!;
    }

    [McpServerTool, Description("Creates a paid conversion of a finished generation task to OBJ." + Resume)]
    public async Task<HostControlObjConversionCreationReceipt> CreateObjConversion(
        string sourceTaskId, string? operationId = null, CancellationToken cancellationToken = default)
    {
        RequireApiKey();
        RequireTaskId(sourceTaskId);
        var plan = new PreparedObjConversion(NewOperationId(operationId), sourceTaskId);
        var status = await DispatchAsync(
            plan.OperationId,
            "obj_conversion_creation",
            plan.SourceTaskId,
            new { type = "convert_model", original_task_id = plan.SourceTaskId, format = "OBJ" },
            cancellationToken);
        return new(status.OperationId, status.SourceTaskId!, status.CreatedTaskId!, "OBJ");
    }

    [McpServerTool, Description("Imports a task's model (OBJ from a conversion, or GLB from a generation " +
        "task) into the open document. The operationId is the import's idempotency key.")]
    public async Task<HostImportReceipt> ImportModel(
        string sourceTaskId,
        string artifactFormat = "OBJ",
        string importMode = "native",
        string? operationId = null,
        CancellationToken cancellationToken = default)
    {
        RequireApiKey();
        RequireTaskId(sourceTaskId);
        var context = await GetHostContext(cancellationToken);
        var plan = new PreparedObjImport(
            NewOperationId(operationId),
            sourceTaskId,
            context.DocumentSessionId,
            artifactFormat,
            importMode,
            string.Equals(artifactFormat, "GLB", StringComparison.Ordinal));
        using var output = await http.SendAsync(
            ServiceRequest(HttpMethod.Get, $"/v1/tasks/{plan.ConversionTaskId}/output"), cancellationToken);
        ThrowIfRefused(output);
        var content = Convert.ToBase64String(await output.Content.ReadAsByteArrayAsync(cancellationToken));
        HttpResponseMessage answer;
        try
        {
            answer = await http.PostAsJsonAsync(
                $"{settings.HostUrl}/import",
                new { idempotency_key = plan.OperationId, plan.DocumentSessionId, plan.ImportMode, plan.ArtifactFormat, content },
                Wire,
                cancellationToken);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !NeverSent(e))
        {
            throw new McpException(
                $"mutation_state_uncertain: import {plan.OperationId} was sent and not answered; " +
                "check the document before importing again.");
        }

        using (answer)
        {
            ThrowIfRefused(answer);
            return (await answer.Content.ReadFromJsonAsync<HostImportReceipt>(Wire, cancellationToken))!;
        }
    }

    /// <summary>
    /// Journals the operation, then asks the service for the task: a created operation answers its
    /// recorded task, and only a request that never left may be sent again.
    /// </summary>
    private async Task<HostControlOperationStatusReceipt> DispatchAsync(
        string operationId, string kind, string? sourceTaskId, object body, CancellationToken cancellationToken)
    {
        var path = JournalPath(operationId);
        var recorded = ReadJournal(path);
        var sameKind = string.Equals(recorded?.Kind, kind, StringComparison.Ordinal);
        if (sameKind && string.Equals(recorded!.State, "created", StringComparison.Ordinal)) return recorded;
        if (recorded is not null && !(sameKind && recorded.CanResumeCreation))
        {
            throw new McpException(
                $"operation_not_resumable: operation {operationId} is {recorded.Kind} {recorded.State}.");
        }

        var status = new HostControlOperationStatusReceipt(
            operationId, kind, "dispatching", sourceTaskId, null, false, true, false, true, null);
        WriteJournal(path, status);
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(ServiceRequest(HttpMethod.Post, "/v1/tasks", body), cancellationToken);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw Failed(NeverSent(e), e.Message);
        }

        using (response)
        {
            if (response.StatusCode is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError)
            {
                WriteJournal(path, status with { State = "request_rejected", MayHaveCreatedRemoteTask = false, OperationInProgress = false });
                ThrowIfRefused(response);
            }

            var taskId = response.IsSuccessStatusCode
                ? (await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken))
                    .GetProperty("task_id").GetString()
                : null;
            if (!LanritorTaskId.IsValid(taskId)) throw Failed(false, $"answer {(int)response.StatusCode} without a task id");
            status = status with { State = "created", CreatedTaskId = taskId, TaskIdDurable = true, OperationInProgress = false };
            WriteJournal(path, status);
            return status;
        }

        McpException Failed(bool neverSent, string reason)
        {
            WriteJournal(path, status with
            {
                State = "dispatch_failed",
                MayHaveCreatedRemoteTask = !neverSent,
                CanResumeCreation = neverSent,
                OperationInProgress = false,
                FailureStage = "dispatch",
            });
            return new McpException($"dispatch_failed: {reason}.");
        }
    }

    private HttpRequestMessage ServiceRequest(HttpMethod method, string path, object? body = null) =>
        new(method, settings.ServiceUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey) },
            Content = body is null ? null : JsonContent.Create(body, options: Wire),
        };

    private void RequireApiKey()
    {
        if (string.IsNullOrEmpty(settings.ApiKey)) throw new McpException("credential_invalid: no API key is set.");
    }

    private static void RequireTaskId(string taskId)
    {
        if (!LanritorTaskId.IsValid(taskId)) throw new McpException($"invalid_task_id: '{taskId}'.");
    }

    private static string NewOperationId(string? operationId) => operationId ?? Guid.NewGuid().ToString("D");

    private string JournalPath(string operationId) => LanritorTaskId.IsValid(operationId)
        ? Path.Combine(settings.StateDirectory, operationId + ".json")
        : throw new McpException($"invalid_operation_id: '{operationId}'.");

    private static HostControlOperationStatusReceipt? ReadJournal(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<HostControlOperationStatusReceipt>(File.ReadAllText(path), Wire)
        : null;

    private static void WriteJournal(string path, HostControlOperationStatusReceipt status)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(status, Wire));
    }

    /// <summary>True when the connection was never made, so the request cannot have arrived.</summary>
    private static bool NeverSent(Exception e) =>
        e is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError };

    private static void ThrowIfRefused(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new McpException("credential_rejected.");
        if (!response.IsSuccessStatusCode) throw new McpException($"request_rejected: {(int)response.StatusCode}.");
    }
}

using System.Text.Json;
using Lanritor.Bridge;
using Lanritor.HostUi;
using Lanritor.Mcp;
using Lanritor.Stubs;
using Microsoft.AspNetCore.Builder;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Lanritor.Tests;

/// <summary>The stand-ins in-process, and the built MCP server on stdio.</summary>
public sealed class LanritorServerFixture : IAsyncLifetime
{
    private readonly WebApplication standIns =
        StandIns.Build(["--urls", "http://127.0.0.1:0", "--ApiKey=test-key"]);

    private readonly string stateDirectory = Directory.CreateTempSubdirectory().FullName;

    public McpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await standIns.StartAsync();
        Client = await ConnectAsync("test-key");
    }

    public Task<McpClient> ConnectAsync(string apiKey, string? serviceUrl = null) =>
        McpClient.CreateAsync(new StdioClientTransport(new()
        {
            Command = "dotnet",
            Arguments =
            [
                typeof(LanritorMcpApplication).Assembly.Location,
                $"--Lanritor:ServiceUrl={serviceUrl ?? standIns.Urls.Single()}",
                $"--Lanritor:HostUrl={standIns.Urls.Single()}",
                $"--Lanritor:ApiKey={apiKey}",
                $"--Lanritor:StateDirectory={stateDirectory}",
            ],
        }));

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await standIns.DisposeAsync();
        Directory.Delete(stateDirectory, true);
    }
}

public sealed class McpServerTests(LanritorServerFixture server) : IClassFixture<LanritorServerFixture>
{
    [Fact]
    public async Task TextTaskIsConvertedAndImportedOnce()
    {
        var created = await CallAsync<HostControlTextTaskCreationReceipt>("create_text_task", new() { ["prompt"] = "a chair" });
        var status = await CallAsync<HostControlTaskStatusReceipt>("get_task_status", new() { ["taskId"] = created.TaskId });
        Assert.Equal(("text_to_model", "success"), (status.Type, status.Status));
        var conversion = await CallAsync<HostControlObjConversionCreationReceipt>(
            "create_obj_conversion", new() { ["sourceTaskId"] = created.TaskId });
        var import = new Dictionary<string, object?>
        {
            ["sourceTaskId"] = conversion.ConversionTaskId,
            ["operationId"] = Guid.NewGuid().ToString("D"),
        };
        var first = await CallAsync<HostImportReceipt>("import_model", import);
        var second = await CallAsync<HostImportReceipt>("import_model", import);
        Assert.Equal(("instance", "committed"), (first.ImportMode, first.TransactionStatus));
        Assert.Equal((first.CreatedId, "already_exists"), (second.CreatedId, second.TransactionStatus));
    }

    [Fact]
    public async Task ImageTaskIsImportedDirectlyAsGlb()
    {
        var image = Path.GetTempFileName();
        await File.WriteAllBytesAsync(image, [0x89, 0x50, 0x4E, 0x47]);
        var created = await CallAsync<HostControlImageTaskCreationReceipt>("create_image_task", new() { ["imagePath"] = image });
        var imported = await CallAsync<HostImportReceipt>(
            "import_model", new() { ["sourceTaskId"] = created.TaskId, ["artifactFormat"] = "GLB" });
        Assert.Equal("committed", imported.TransactionStatus);
    }

    [Fact]
    public async Task HostContextAndCredentialStatusAreReported()
    {
        var context = await CallAsync<HostContextReceipt>("get_host_context", []);
        Assert.Equal("rhino", context.Host);
        Assert.True(LanritorTaskId.IsValid(context.DocumentSessionId));
        Assert.Equal(new(true, true), await CallAsync<HostControlCredentialStatusReceipt>("get_credential_status", []));
    }

    [Fact]
    public async Task OperationThatNeverLeftIsResumedAndThenMakesOneTask()
    {
        var arguments = new Dictionary<string, object?> { ["prompt"] = "a lamp", ["operationId"] = Guid.NewGuid().ToString("D") };
        await using (var offline = await server.ConnectAsync("test-key", "http://127.0.0.1:9"))
        {
            Assert.Contains("dispatch_failed", await ErrorAsync(offline, "create_text_task", arguments));
        }

        var first = await CallAsync<HostControlTextTaskCreationReceipt>("create_text_task", arguments);
        Assert.Equal(first, await CallAsync<HostControlTextTaskCreationReceipt>("create_text_task", arguments));
    }

    [Fact]
    public async Task EmptyPromptEndsAsDefinitiveRejection()
    {
        var operationId = Guid.NewGuid().ToString("D");
        Assert.Contains("request_rejected", await ErrorAsync(
            server.Client, "create_text_task", new() { ["prompt"] = "", ["operationId"] = operationId }));
        var journal = await CallAsync<HostControlOperationStatusReceipt>(
            "get_operation_status", new() { ["operationId"] = operationId });
        var panel = LanritorPanelState.Initial with
        {
            PreparedGeneration = new(operationId, "document", ""),
            GenerationDispatchAttempted = true,
            GenerationOperationStatus = journal,
        };
        Assert.True(panel.CanResetWorkflow);
        Assert.False(panel.CanDispatchPreparedGeneration);
    }

    [Fact]
    public async Task WrongKeyAndMalformedTaskIdAreRefused()
    {
        await using var wrongKey = await server.ConnectAsync("wrong-key");
        Assert.Contains("credential_rejected", await ErrorAsync(wrongKey, "create_text_task", new() { ["prompt"] = "a chair" }));
        Assert.Contains("invalid_task_id", await ErrorAsync(server.Client, "get_task_status", new() { ["taskId"] = "ABC" }));
    }

    private async Task<T> CallAsync<T>(string tool, Dictionary<string, object?> arguments)
    {
        var result = await server.Client.CallToolAsync(tool, arguments);
        var text = ((TextContentBlock)result.Content[0]).Text;
        Assert.True(result.IsError is not true, text);
        return JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Web)!;
    }

    private static async Task<string> ErrorAsync(McpClient client, string tool, Dictionary<string, object?> arguments)
    {
        var result = await client.CallToolAsync(tool, arguments);
        Assert.True(result.IsError);
        return ((TextContentBlock)result.Content[0]).Text;
    }
}

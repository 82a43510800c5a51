using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanritor.Mcp;

/// <summary>What the tools need to know: the host's name, where the service, host and journal are.</summary>
public sealed record LanritorMcpSettings(
    string Host, string? ServiceUrl, string? ApiKey, string? HostUrl, string StateDirectory);

/// <summary>The Lanritor MCP server, shared by every host program.</summary>
public static class LanritorMcpApplication
{
    /// <summary>
    /// Serves the Lanritor tools over stdio until the client closes it. Settings come from the
    /// <c>Lanritor</c> section of the command line and the environment.
    /// </summary>
    public static async Task RunAsync(string host, string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        var section = builder.Configuration.GetSection("Lanritor");
        builder.Services.AddSingleton(new LanritorMcpSettings(
            host,
            section["ServiceUrl"],
            section["ApiKey"],
            section["HostUrl"],
            section["StateDirectory"] ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanritor")));
        builder.Services.AddSingleton<HttpClient>();
        builder.Services.AddMcpServer().WithStdioServerTransport().WithTools<LanritorTools>();
        await builder.Build().RunAsync();
    }
}

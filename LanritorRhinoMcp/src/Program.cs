namespace Lanritor.Rhino.Mcp;

using Lanritor.Mcp;

/// <summary>Thin entry point that starts the Rhino-specific Lanritor MCP server.</summary>
internal class Program
{
    /// <summary>Starts the shared MCP host using the Rhino runtime mode.</summary>
    private static async Task Main(string[] args) =>
        await LanritorMcpApplication.RunAsync("rhino", args);
}

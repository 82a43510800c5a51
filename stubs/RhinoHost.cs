// A plain stand-in for Rhino, the CAD host: one open document whose session id is made at start.
// Imports are recorded by idempotency key only; no geometry is read.
using System.Collections.Concurrent;

namespace Lanritor.Stubs;

/// <summary>Rhino's <c>/context</c> and <c>/import</c>.</summary>
public static class RhinoHost
{
    private sealed record ImportRequest(
        string IdempotencyKey, string DocumentSessionId, string ImportMode, string? Content);

    /// <summary>Maps the endpoints onto <paramref name="app"/>.</summary>
    public static void Map(WebApplication app)
    {
        var documentSessionId = Guid.NewGuid().ToString("D");
        var imports = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        app.MapGet("/context", () => new { Host = "rhino", DocumentSessionId = documentSessionId });
        app.MapPost("/import", (ImportRequest request) =>
        {
            if (!string.Equals(request.DocumentSessionId, documentSessionId, StringComparison.Ordinal))
            {
                return Results.Conflict();
            }

            if (string.IsNullOrEmpty(request.Content)) return Results.BadRequest();
            var createdId = Guid.NewGuid().ToString("D");
            var known = imports.GetOrAdd(request.IdempotencyKey, createdId);
            return Results.Ok(new
            {
                Host = "rhino",
                request.IdempotencyKey,
                DocumentSessionId = documentSessionId,
                ImportMode = request.ImportMode == "native" ? "instance" : request.ImportMode,
                CreatedId = known,
                TransactionStatus = known == createdId ? "committed" : "already_exists",
            });
        });
    }
}

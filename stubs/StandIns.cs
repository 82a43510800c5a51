using System.Text.Json;

namespace Lanritor.Stubs;

/// <summary>Builds the one web app that holds both stand-ins.</summary>
public static class StandIns
{
    /// <summary>Maps the generation service and Rhino stand-ins; JSON on their wires is snake_case.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(
            options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        GenerationService.Map(app, app.Configuration["ApiKey"]);
        RhinoHost.Map(app);
        return app;
    }
}

// Starts the stand-ins for the generation service and Rhino: --urls picks the port, --ApiKey= the key.
await Lanritor.Stubs.StandIns.Build(args).RunAsync();

// Stand-in for the launcher's outside servers, started as
// dotnet run --project stubs -- --urls http://127.0.0.1:5080 --profile <file> [--release <folder>]
await EvveTec.Launcher.Stubs.StubServer.Build(args).RunAsync();

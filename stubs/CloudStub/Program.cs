// Stand-in for the WelriLor cloud (auth, REST tables and edge functions), used for local runs and
// tests. It is not the real service: all state lives in memory and is lost when the process ends.
// Start it with: dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:54320

CloudStub.CloudStubApp.Create(args).Run();

// Stand-in for the DalvoNo catalogue sync server (the server Sync.Library's SyncApiClient calls).
// Start: dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080
// See SyncServerApp.cs for the endpoints.
var app = SyncServer.SyncServerApp.Build(args);
app.Run();

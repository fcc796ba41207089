// Stand-in for the servers the NorveVo desktop calls (see README):
// dotnet run --project stubs/WorkshopServer -- --urls http://127.0.0.1:5050
WorkshopServer.ServerApp.Build(args).Run();

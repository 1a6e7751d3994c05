// Stand-in for the hatchery backend: command-line start.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080   (optionally --seed path/to/seed.json)
VELVELIA.StubServer.StubServer.Create(args).Run();

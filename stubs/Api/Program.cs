// Stand-in for the MelviNex servers: `dotnet run --project stubs/Api [--urls http://127.0.0.1:5080]`.
MelviNex.Api.ApiServer.Create(args, "http://127.0.0.1:5080").Run();

// Stand-in for the outside servers the program calls (licensing.example, albumart.example,
// shop.example and the proofing, update and support server at vendor.example), for this machine only.
// Start: dotnet run --project stubs/TalbeLor.StandIn -- --urls http://127.0.0.1:5199 [--data FOLDER]
// then the program with TALBELOR_SERVER=http://127.0.0.1:5199.
TalbeLor.StandIn.StandInServer.Build(args).Run();

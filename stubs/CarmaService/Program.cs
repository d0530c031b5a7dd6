// Stand-in for the local cryptographic service that the Security library talks to. The real
// service cannot be had here; this one speaks the same protocol over HTTP and does the real
// cryptography with .NET's own classes (no GOST algorithms: those answer an ERROR).
// Start: dotnet run --project stubs/CarmaService -- --urls http://127.0.0.1:8080 --store <folder> [--version <text>]
CarmaService.ServiceHost.Build(args).Run();

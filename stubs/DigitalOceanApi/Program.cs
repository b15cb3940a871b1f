// Stand-in for the DigitalOcean API: starts it with the settings of the command line or environment.
using Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

await using var server = await DigitalOceanApiServer.StartAsync(args);
Console.WriteLine($"DigitalOcean API stand-in listening on https://127.0.0.1:{server.Port}");
await server.WaitForShutdownAsync();

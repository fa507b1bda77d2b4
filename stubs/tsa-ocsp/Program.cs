// Stand-in for the TSA and OCSP servers that CAdES-C signing calls.
// Run: dotnet run --project stubs/tsa-ocsp -- <port> <pki folder> [<password>]
using TsaOcsp;

using var server = new TsaOcspServer(args[1], args.Length > 2 ? args[2] : "demo-pass", int.Parse(args[0]));
Console.WriteLine($"TSA at {server.TsaUrl}, OCSP at {server.OcspUrl}; Ctrl+C stops");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();

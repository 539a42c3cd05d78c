/*
 * Stand-in for the CDM Core app: a gRPC server on InterfaceLink.proto with only OnLog and
 * OnUserQuit. Usage: CDMCore <folder> [unix:<socket path>]
 * Listens on a free loopback port (or the Unix socket), writes its address as the first line of
 * <folder>/<pid>.grpc, prints each OnLog it receives, and exits after OnUserQuit.
 */
using System.Net;
using Grpc.Core;
using Lanlalor.Cdm.Ui;
using Microsoft.AspNetCore.Server.Kestrel.Core;

string folder = args[0];
string? socket = args.Length > 1 && args[1].StartsWith("unix:") ? args[1].Substring("unix:".Length) : null;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.AddGrpc();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (socket != null)
    {
        File.Delete(socket);
        kestrel.ListenUnixSocket(socket, listen => listen.Protocols = HttpProtocols.Http2);
    }
    else
    {
        kestrel.Listen(IPAddress.Loopback, 0, listen => listen.Protocols = HttpProtocols.Http2);
    }
});

var app = builder.Build();
app.MapGrpcService<CoreLink>();
await app.StartAsync();

string address = socket != null ? "unix:" + socket : new Uri(app.Urls.First()).Authority;
string grpcFile = Path.Combine(folder, $"{Environment.ProcessId}.grpc");
Directory.CreateDirectory(folder);
File.WriteAllText(grpcFile, address + Environment.NewLine);
Console.WriteLine($"CDM Core stand-in {Environment.ProcessId} listening on {address}");

await app.WaitForShutdownAsync();
File.Delete(grpcFile);
Console.WriteLine("CDM Core stand-in exits");

class CoreLink(IHostApplicationLifetime lifetime) : InterfaceLink.InterfaceLinkBase
{
    public override Task<EmptyReply> OnLog(LogRequest request, ServerCallContext context)
    {
        Console.WriteLine($"OnLog {request.Severity}: {request.Text}");
        return Task.FromResult(new EmptyReply());
    }

    public override Task<EmptyReply> OnUserQuit(UserQuitRequest request, ServerCallContext context)
    {
        Console.WriteLine("OnUserQuit");
        lifetime.StopApplication();
        return Task.FromResult(new EmptyReply());
    }
}

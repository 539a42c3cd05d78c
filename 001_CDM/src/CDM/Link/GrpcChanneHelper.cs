/*
 * Builds a gRPC channel for an address string. It uses a Unix domain socket transport when the
 * address starts with unix: and plain HTTP over TCP otherwise, with proxies disabled in both
 * cases.
 */
using System.Net.Http;
using System.Net.Sockets;
using Grpc.Core;
using Grpc.Net.Client;

namespace CDM.Link
{
    public class GrpcChanneHelper
    {
        public static ChannelBase CreateChannelFromAddress(string address)
        {
            ChannelBase channel;

            // Are we using UNIX domain sockets?
            if (address.StartsWith("unix:"))
            {
                // Every occurrence of unix: is removed, e.g. unix:/tmp/cdm.sock becomes the socket
                // path /tmp/cdm.sock.
                var domainSocket = address.Replace("unix:", "");

                var socketsHttpHandler = new SocketsHttpHandler
                {
                    ConnectCallback = async (_, cancellationToken) =>
                    {
                        var udsEndPoint = new UnixDomainSocketEndPoint(domainSocket);
                        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                        try
                        {
                            await socket.ConnectAsync(udsEndPoint, cancellationToken).ConfigureAwait(false);
                            // The stream owns the socket, so disposing the stream closes it. On
                            // failure the socket is disposed here before rethrowing.
                            return new NetworkStream(socket, true);
                        }
                        catch
                        {
                            socket.Dispose();
                            throw;
                        }
                    },
                    UseProxy = false,
                };

                // The URI's host is never dialed, since the connect callback always opens the
                // socket.
                channel = GrpcChannel.ForAddress("http://unix.domain.sockets/" + address, new GrpcChannelOptions { HttpHandler = socketsHttpHandler });
            }
            else // Regular TCP communication (IPv4)
            {
                var httpHandler = new HttpClientHandler
                {
                    UseProxy = false,
                };
                channel = GrpcChannel.ForAddress("http://" + address, new GrpcChannelOptions { HttpHandler = httpHandler });
            }

            return channel;
        }
    }
}

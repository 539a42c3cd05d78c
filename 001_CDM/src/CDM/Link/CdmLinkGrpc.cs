/*
 * Talks to a running CDM core over gRPC, sending it log and quit requests at a host address read
 * from .grpc files. Discovery is static and returns plain address strings, and an instance is then
 * built per address. Every call carries its own deadline, so an unresponsive core raises an error
 * instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Grpc.Core;
using Grpc.Net.Client;

namespace CDM.Link
{
    public class CdmLinkGrpc
    {
        Lanlalor.Cdm.Ui.InterfaceLink.InterfaceLinkClient? _grpcClient;

        // A busy core does not answer: each call gives up after this, so that the caller can retry.
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(5);


        public static string ReadHostFromFile(string grpcFile)
        {
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing. Only the first line is used.
            using (var reader = new StreamReader(new FileStream(grpcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string? firstLine = reader.ReadLine();

                if (string.IsNullOrEmpty(firstLine))
                {
                    return string.Empty;
                }

                return firstLine;
            }
        }

        // this function needs to run with Admin privileges.
        public static List<string>? SearchRunningCores(string grpcPath)
        {

            List<string> hosts = new List<string>();
            if (!Directory.Exists(grpcPath))
            {
                // A missing folder gives null rather than an empty list, so callers must check for
                // null.
                return null;
            }

            // Use Directory.GetFiles with SearchOption.AllDirectories to search for specified files.
            string[] files = Directory.GetFiles(grpcPath, "*.grpc", SearchOption.AllDirectories);
            foreach (string file in files)
            {

                // An empty file contributes an empty string to the list.
                string host = ReadHostFromFile(file);

                Console.WriteLine($"Detected grpc file: '{file}' with host '{host}'");

                hosts.Add(host);

            }


            return hosts;

        }

        public CdmLinkGrpc(string address)
        {
            // The constructor already makes a blocking call, so building an instance against an
            // unreachable address throws once the deadline passes.
            ChannelBase channel = GrpcChanneHelper.CreateChannelFromAddress(address);

            _grpcClient = new Lanlalor.Cdm.Ui.InterfaceLink.InterfaceLinkClient(channel);

            // Let CDM know that some component is known.
            OnLog(Lanlalor.Cdm.Ui.LogRequest.Types.Severity.Warning, "CDM.Control tool is connected");
        }

        public void OnLog(Lanlalor.Cdm.Ui.LogRequest.Types.Severity severity, string text)
        {
            Console.WriteLine($"Send OnLog with: {severity}, {text}");

            // The deadline is computed at each call, so every request gets the full five seconds.
            _grpcClient.OnLog(new Lanlalor.Cdm.Ui.LogRequest
            {
                Severity = severity,
                Text = text,
            }, deadline: DateTime.UtcNow.Add(CallTimeout));
        }

        public void OnUserQuit()
        {
            Console.WriteLine($"Send OnUserQuit");

            _grpcClient.OnUserQuit(new Lanlalor.Cdm.Ui.UserQuitRequest
            {

            }, deadline: DateTime.UtcNow.Add(CallTimeout));
        }
    }
}

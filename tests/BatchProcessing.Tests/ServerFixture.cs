/*
 * Starts the conversion server built alongside the tests as a child dotnet process, passing it the
 * settings.json beside its assembly and a port found free by briefly binding a TcpListener to
 * loopback port 0. Both output streams are gathered into one locked buffer so failing tests can
 * quote them. The constructor returns only after a TCP connection to that port succeeds, and
 * throws if the process exits or 60 seconds pass first. Dispose kills the process if it is still
 * running and waits up to ten seconds for it to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace BatchProcessing.Tests
{
    /// <summary>
    /// Runs the conversion server stand-in (built with this project) with its own settings.json on
    /// a free port of 127.0.0.1 for the tests of one class. Its certificate is the one
    /// stubs/ConversionServer/make-cert.sh made and made trusted.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly int Port;
        private readonly Process server;
        private readonly StringBuilder output = new StringBuilder();

        public ServerFixture()
        {
            // The server's assembly path is read from an AssemblyMetadata attribute keyed
            // "ConversionServer"; Single throws if that key is absent or appears twice.
            string dll = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConversionServer").Value;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener releases the port so the server can bind it; only the number
            // is kept.
            listener.Stop();

            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + Path.Combine(Path.GetDirectoryName(dll), "settings.json") + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            server = Process.Start(start);
            // These handlers run on other threads while Output may be read, so every access locks
            // the same builder; e.Data is null at end of stream, which appends an empty line.
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            // Polls every 200 ms: a refused connection means the server is not listening yet, and
            // the first successful connect ends the constructor.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, Port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (server.HasExited || DateTime.Now > end)
                        throw new InvalidOperationException("The conversion server stand-in did not start: " + Output);
                    Thread.Sleep(200);
                }
            }
        }

        public string Url
        {
            get { return "https://127.0.0.1:" + Port + "/FileConverterProService2.svc"; }
        }

        /// <summary>
        /// What the server wrote: one line per call, for messages of failed tests.
        /// </summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Dispose()
        {
            // Kill runs only on a process still alive; the wait is capped at ten seconds.
            if (!server.HasExited)
                server.Kill();
            server.WaitForExit(10000);
            server.Dispose();
        }
    }
}

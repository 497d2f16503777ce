using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace HTTP2GA.Tests
{
    /// <summary>
    /// Starts the collector stand-in from stubs/ on a free loopback port, points this process's
    /// default proxy at it and keeps the lines it prints, unescaped.
    /// </summary>
    public sealed class Collector : IDisposable
    {
        public readonly string Url = "http://127.0.0.1:" + FreePort();
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        readonly Process stub;

        public Collector()
        {
            string dll = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"),
                Path.Combine("stubs", "GaCollector", "bin")) + "GaCollector.dll";
            stub = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", Url }, RedirectStandardOutput = true });
            stub.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Enqueue(Uri.UnescapeDataString(e.Data)); };
            stub.BeginOutputReadLine();
            Assert.NotNull(Hit("Now listening on"));
            HttpClient.DefaultProxy = new WebProxy(Url);
        }

        /// <summary>The first line holding marker, waiting up to the given seconds; null if none came.</summary>
        public string Hit(string marker, int seconds = 20)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
            {
                string line = Lines.FirstOrDefault(l => l.Contains(marker));
                if (line != null) return line;
            }
            return null;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => stub.Kill(true);
    }
}

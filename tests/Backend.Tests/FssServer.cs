using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Backend.Tests
{
    /// <summary>Runs the forensic search server stand-in on a free port with the given recordings, and stops it.</summary>
    public sealed class FssServer : IDisposable
    {
        private readonly Process _process;

        public Process Process => _process;
        private readonly List<string> _output = new List<string>();

        public int Port { get; }

        public Uri Uri => new Uri("ws://localhost:" + Port + "/");

        public FssServer(string recordingsJson, int stepMs = 50)
        {
            Port = FreePort();
            string data = Path.GetTempFileName();
            File.WriteAllText(data, recordingsJson);
            _process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FssStandIn.exe"), Port + " \"" + data + "\" " + stepMs)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The first line says the server listens; every later line is a request it received.
            _process.StandardOutput.ReadLine();
            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                    lock (_output) _output.Add(line);
            }) { IsBackground = true }.Start();
        }

        /// <summary>The requests the server has received, one line each: method and parameters.</summary>
        public string[] Requests
        {
            get { lock (_output) return _output.ToArray(); }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.Dispose();
            }
            catch (InvalidOperationException)
            {
                // The search definition has stopped and disposed it already.
            }
        }
    }
}

/*
 * Runs the Python provider and cloud stubs as child processes on loopback ports chosen by the OS.
 * The cloud stub is given the provider's URL. The constructor returns only after both ports accept
 * TCP connections. Post and Get then talk to the cloud stub, and Line builds an xtream playlist
 * that points at the provider stub. Dispose kills both processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static RendaTia.Tests.TestApp;

namespace RendaTia.Tests
{
    /// <summary>The provider and cloud stubs (stubs/*.py) as child processes on free loopback ports.</summary>
    public sealed class Stubs : IDisposable
    {
        public readonly string ProviderUrl;
        public readonly string CloudUrl;
        private readonly List<Process> _procs = new List<Process>();
        private readonly HttpClient _http = new HttpClient();

        public Stubs()
        {
            // The search climbs parent folders from the test output folder until it finds
            // stubs/cloud.py.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cloud.py"))) dir = Path.GetDirectoryName(dir);
            int providerPort = FreePort(), cloudPort = FreePort();
            ProviderUrl = "http://127.0.0.1:" + providerPort;
            CloudUrl = "http://127.0.0.1:" + cloudPort;
            Start(Path.Combine(dir, "stubs", "provider.py"), providerPort.ToString());
            // The cloud stub receives the provider URL so its pairing can hand out a line that
            // reaches the provider stub.
            Start(Path.Combine(dir, "stubs", "cloud.py"), cloudPort + " --provider " + ProviderUrl);
            // Both ports are waited on because the processes start asynchronously.
            WaitForPort(providerPort);
            WaitForPort(cloudPort);
        }

        /// <summary>A call on the cloud stub: a stub setting, or the phone side of a pairing.</summary>
        public HttpStatusCode Post(string path, object body) =>
            _http.PostAsync(CloudUrl + path, new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json")).Result.StatusCode;

        /// <summary>
        /// An absolute URL is used as given. Anything else is taken as a path on the cloud stub.
        /// </summary>
        public HttpResponseMessage Get(string url) => _http.GetAsync(url.StartsWith("http") ? url : CloudUrl + url).Result;

        public Dictionary<string, object> Line(string user = "demo", string pass = "demo123", string name = "Stub line") =>
            new Dictionary<string, object> { ["type"] = "xtream", ["name"] = name, ["serverUrl"] = ProviderUrl, ["username"] = user, ["password"] = pass };

        private void Start(string script, string args)
        {
            // python3 must be on the PATH.
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var p = Process.Start(psi);
            // The empty handler still makes stdout drain, so a chatty stub cannot block on a full
            // pipe.
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine("[stub] " + e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _procs.Add(p);
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for a free ephemeral port. The listener is stopped so the stub
            // can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // 100 tries with 100 ms sleeps give each stub about ten seconds to start listening.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("stub on port " + port + " did not start");
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited. That is swallowed so every process is
            // still disposed.
            foreach (var p in _procs) { try { p.Kill(); } catch { } p.Dispose(); }
            _http.Dispose();
        }
    }
}

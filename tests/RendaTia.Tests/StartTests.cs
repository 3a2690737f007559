/*
 * Starts the built LocalServer.exe as a child process with its own empty data folder. The test
 * reads the base URL the process prints as its first output line and checks /api/state and
 * /api/demo over HTTP. It then checks that a native-player request is printed as a further output
 * line instead of opening a window.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;
using static RendaTia.Tests.TestApp;

namespace RendaTia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StandInStartServesTheApiAndPrintsWindowRequests()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalServer.exe");
            // The Mono.Runtime type exists only under Mono, and there the exe is launched through
            // the mono host with its quoted path as the argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // A new folder per run makes the state start with no playlists, which the assertion on
            // playlists relies on.
            string data = Path.Combine(Path.GetTempPath(), "rendatia-start-" + Guid.NewGuid().ToString("N"));
            psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
            psi.EnvironmentVariables["HOME"] = data;
            psi.EnvironmentVariables["LANTAVAN_DNS"] = "127.0.0.1";
            psi.EnvironmentVariables["LANTAVAN_API"] = "http://127.0.0.1:9";

            // Output lines arrive on a background thread. The blocking collection lets the test
            // wait for the next line with a timeout.
            var lines = new BlockingCollection<string>();
            using (var proc = Process.Start(psi))
            using (var http = new HttpClient())
            {
                proc.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                proc.BeginOutputReadLine();
                // stderr is read as well so its pipe keeps draining and the child does not stall
                // on a full buffer.
                proc.BeginErrorReadLine();
                try
                {
                    // The first output line must be the base URL. Startup may take up to 60
                    // seconds.
                    Assert.True(lines.TryTake(out string baseUrl, TimeSpan.FromSeconds(60)), "no URL printed");
                    Assert.StartsWith("http://127.0.0.1:", baseUrl);

                    var state = Obj(Json.DeserializeObject(http.GetStringAsync(baseUrl + "/api/state").Result));
                    Assert.Equal(baseUrl, state["baseUrl"]);
                    Assert.Empty(Arr(state["playlists"]));
                    var demo = Obj(Json.DeserializeObject(http.GetStringAsync(baseUrl + "/api/demo").Result));
                    Assert.Equal(3, Obj(demo["playlist"])["channelCount"]);

                    var body = new StringContent("{\"op\":\"play\",\"url\":\"/api/local-file?rel=a.mp4\",\"title\":\"Clip\"}", Encoding.UTF8, "application/json");
                    http.PostAsync(baseUrl + "/api/native-player", body).Wait();
                    // The request line is the next output after the URL. Only its start is
                    // checked.
                    Assert.True(lines.TryTake(out string request, TimeSpan.FromSeconds(20)), "no request printed");
                    Assert.StartsWith("native-player op=play url=" + baseUrl + "/api/local-file?rel=a.mp4 title=Clip", request);
                }
                finally { proc.Kill(); }
            }
        }
    }
}

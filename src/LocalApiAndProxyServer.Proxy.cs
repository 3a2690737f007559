using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RendaTia
{
    // ========================================================================
    // Local HTTP server providing:
    //  - HTTP proxy for HLS segments and streams
    //  - FFmpeg live-stream bridge (video copied, audio to AAC, fragmented MP4)
    // ========================================================================
    public partial class LocalApiAndProxyServer : IDisposable
    {
        private async Task HandleFfmpegBridge(HttpListenerRequest req, HttpListenerResponse resp)
        {

            var target = QueryParam(req, "url");
            var ua = QueryParam(req, "ua");
            if (string.IsNullOrEmpty(ua)) ua = CloudAndIptvManager.DefaultIptvUserAgent;

            var ffmpeg = WindowsEngineCapabilities.FindFfmpegPath();
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrEmpty(ffmpeg))
            {
                resp.StatusCode = 404; resp.Close(); return;
            }

            string effective = target;
            if (target.StartsWith("/api/local-file", StringComparison.OrdinalIgnoreCase))
                effective = BaseUrl + target;

            bool isNet = effective.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            var safeUa = ua.Replace("\"", "").TrimEnd('\\');
            var userArg = isNet ? $"-user_agent \"{safeUa}\" -reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 4 " : "";
            var inputArg = effective.Replace("\"", "%22").TrimEnd('\\');
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = $"-hide_banner -loglevel error {userArg}-i \"{inputArg}\" -map 0:v:0 -map 0:a:0? -c:v copy -c:a aac -b:a 192k -ac 2 -f mp4 -movflags frag_keyframe+empty_moov+default_base_moof pipe:1",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            Process proc = null;
            try
            {
                proc = Process.Start(psi);
                if (proc == null)
                {
                    resp.StatusCode = 500;
                    resp.Close();
                    return;
                }

                // Drain stderr asynchronously so it never blocks
                _ = Task.Run(async () => {
                    var buf = new byte[8192];
                    while (await proc.StandardError.BaseStream.ReadAsync(buf, 0, buf.Length) > 0) { /* discard */ }
                });

                resp.StatusCode = 200;
                resp.ContentType = "video/mp4";
                resp.SendChunked = true;

                // Copy loop
                var chunk = new byte[65536];
                int n;
                while ((n = await proc.StandardOutput.BaseStream.ReadAsync(chunk, 0, chunk.Length, _cts.Token)) > 0)
                {
                    await resp.OutputStream.WriteAsync(chunk, 0, n, _cts.Token);
                    await resp.OutputStream.FlushAsync();
                }
            }
            catch { }
            finally
            {
                try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
                try { proc?.Dispose(); } catch { }
                try { resp.Close(); } catch { }
            }
        }

        private async Task HandleProxyRequest(HttpListenerRequest req, HttpListenerResponse resp)
        {
            var target = QueryParam(req, "url");
            var ua = QueryParam(req, "ua");
            var reference = QueryParam(req, "ref");
            // Optional stream-slot key. Present only on preview/secondary tiles: the previous
            // stream with the same key is aborted the moment this request arrives.
            var slot = QueryParam(req, "slot");
            if (string.IsNullOrEmpty(ua)) ua = CloudAndIptvManager.DefaultIptvUserAgent;

            if (string.IsNullOrWhiteSpace(target))
            {
                resp.StatusCode = 400; resp.Close(); return;
            }

            var rangeHeader = req.Headers["Range"];
            // Slot abort only applies to non-ranged streams. A ranged request part-way through a
            // playlist belongs to an in-flight player fetch, not a preview re-tune: cancelling it
            // would visibly break that player's pipeline.
            var streamingSlot = !string.IsNullOrWhiteSpace(slot) && string.IsNullOrEmpty(rangeHeader);
            using var cts = streamingSlot
                ? BeginSlotStream(slot)
                : CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var token = cts.Token;
            var method = req.HttpMethod == "HEAD" ? HttpMethod.Head : HttpMethod.Get;
            using var upstream = new HttpRequestMessage(method, target);

            upstream.Headers.TryAddWithoutValidation("User-Agent", ua);
            upstream.Headers.TryAddWithoutValidation("Accept", "*/*");
            // Opt out of Shoutcast/Icecast in-band metadata so the stream body stays plain audio.
            upstream.Headers.TryAddWithoutValidation("Icy-MetaData", "0");
            if (!string.IsNullOrEmpty(reference))
                upstream.Headers.TryAddWithoutValidation("Referer", reference);
            if (!string.IsNullOrEmpty(rangeHeader))
                upstream.Headers.TryAddWithoutValidation("Range", rangeHeader);

            HttpResponseMessage upstreamResp = null;
            try
            {
                // Link the per-request abort to both server shutdown and the slot state.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                linked.CancelAfter(TimeSpan.FromSeconds(15));
                upstreamResp = await _streamHttp.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                var contentType = upstreamResp.Content.Headers.ContentType?.ToString() ?? "video/mp2t";

                resp.StatusCode = (int)upstreamResp.StatusCode;
                resp.ContentType = contentType;
                // Continuous streams omit Content-Length and stay open indefinitely, so chunked
                // framing is required to keep the response parseable without one.
                var unknownLen = !upstreamResp.Content.Headers.ContentLength.HasValue;
                resp.SendChunked = unknownLen;
                if (upstreamResp.Content.Headers.ContentLength.HasValue)
                    resp.ContentLength64 = upstreamResp.Content.Headers.ContentLength.Value;

                // Pass through seek-supporting headers so players can range-seek VOD through this
                // proxy (Accept-Ranges / Content-Range).
                if (upstreamResp.Headers.AcceptRanges.Contains("bytes"))
                    resp.Headers["Accept-Ranges"] = "bytes";
                if (upstreamResp.Content.Headers.ContentRange != null)
                    resp.Headers["Content-Range"] = upstreamResp.Content.Headers.ContentRange.ToString();

                if (method != HttpMethod.Head)
                {
                    try
                    {
                        using var net = await upstreamResp.Content.ReadAsStreamAsync();
                        // Tear the upstream down the instant the client/slot cancels, otherwise a
                        // read parked on a dead TCP connection keeps the provider hop alive.
                        using var reg = token.Register(() => { try { net.Dispose(); } catch { } });
                        var buf = new byte[unknownLen ? 32 * 1024 : 64 * 1024];
                        while (!token.IsCancellationRequested)
                        {
                            int n;
                            if (unknownLen)
                            {
                                var readTask = net.ReadAsync(buf, 0, buf.Length, token);
                                using var cts2 = CancellationTokenSource.CreateLinkedTokenSource(token);
                                var done = await Task.WhenAny(readTask, Task.Delay(14000, cts2.Token));
                                cts2.Cancel();
                                if (done != readTask) break; // silence watchdog
                                n = await readTask;
                            }
                            else
                            {
                                n = await net.ReadAsync(buf, 0, buf.Length, token);
                            }
                            if (n <= 0) break;
                            await resp.OutputStream.WriteAsync(buf, 0, n, token);
                        }
                    }
                    catch { }
                }
            }
            catch { if (upstreamResp == null) try { resp.StatusCode = 502; } catch { } }
            finally
            {
                try { upstreamResp?.Dispose(); } catch { }
                try { resp.Close(); } catch { }
            }
        }
    }
}

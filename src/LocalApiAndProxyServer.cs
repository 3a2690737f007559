/*
 * Runs a local HTTP server on a free loopback port that serves the embedded web page, a JSON API,
 * and proxies for streams and HLS playlists. Start runs an accept loop that hands each request to
 * HandleRequestAsync, which routes by path and turns any handler exception into a 500. A stream
 * can be tied to a named slot, so that starting a new one on that slot cancels the previous one.
 * Every slot source is linked to the server-wide source that Dispose cancels. The top-10 matcher
 * fetches a remote list from the first cloud endpoint that answers and maps its entries onto the
 * local catalog through the shared JSON helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RendaTia
{
    // ========================================================================
    // Listener, routing, slots and the JSON helpers the handlers share
    // ========================================================================
    public partial class LocalApiAndProxyServer : IDisposable
    {
        private readonly CloudAndIptvManager _core;
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly HttpClient _streamHttp;
        /// <summary>
        /// Holds the source of the stream currently running in each slot, keyed by slot name with
        /// ordinal, case-sensitive comparison.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _slotStreams = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        /// <summary>
        /// Weather cache and its UTC time; both are written only after a successful forecast fetch.
        /// </summary>
        private object _cachedWeather;
        private DateTime _cachedWeatherAt;

        public string BaseUrl { get; }
        public event Action<string> ThemeChanged;
        public event Action<bool> FullscreenRequested;
        /// <summary>op, url, title, subtitle, isLive, startMs.</summary>
        public event Action<string, string, string, string, bool, long> NativePlayerRequested;

        /// <summary>
        /// Gets a port by binding a TCP listener to port 0 on loopback, reading the port the OS
        /// assigned, and releasing it so HttpListener can register the prefix. Automatic
        /// decompression is off, so proxied bodies are passed on without being decoded.
        /// </summary>
        public LocalApiAndProxyServer(CloudAndIptvManager core)
        {
            _core = core;
            // The proxy sets its own time limits, so the client has none.
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None, AllowAutoRedirect = true, MaxConnectionsPerServer = 32 };
            _streamHttp = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            // The accept loop runs on the thread pool, and an exception from GetContextAsync, as
            // after the listener stops, ends it. Each request runs in its own unawaited task, so a
            // long stream does not hold up new requests.
            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { break; }
                    _ = Task.Run(() => HandleRequestAsync(ctx));
                }
            });
        }

        private async Task HandleRequestAsync(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath;
                // The /api/ prefix matches case-insensitively, the three proxy paths must match
                // exactly, and every other path is looked up as an embedded file.
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) await HandleApiAsync(req, resp, path);
                else if (path == "/proxy/stream") await HandleProxyRequest(req, resp);
                else if (path == "/proxy/ffmpeg") await HandleFfmpegBridge(req, resp);
                else if (path == "/proxy/hls") await HandleHlsProxyAsync(req, resp);
                else await ServeStaticFileAsync(resp, path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[LantaVan] " + req.Url.AbsolutePath + " failed: " + ex.Message);
                // Setting the status can throw once the response has started, so the nested try
                // leaves the failure only logged.
                try { resp.StatusCode = 500; resp.Close(); } catch { }
            }
        }

        /// <summary>
        /// The page ships inside the assembly as resources named wwwroot/&lt;path&gt;.
        /// </summary>
        private static async Task ServeStaticFileAsync(HttpListenerResponse resp, string path)
        {
            // "/" maps to index.html, and any other path keeps its leading slash, e.g. "/app.js"
            // looks up "wwwroot/app.js"; a name with no resource gives 404.
            string name = "wwwroot" + (path == "/" ? "/index.html" : path);
            using (var s = typeof(LocalApiAndProxyServer).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) { resp.StatusCode = 404; resp.Close(); return; }
                string ext = Path.GetExtension(name).ToLowerInvariant();
                // Only html, js and css get text types; every other extension is sent as
                // octet-stream.
                resp.ContentType = ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" ? "application/javascript; charset=utf-8" : ext == ".css" ? "text/css; charset=utf-8" : "application/octet-stream";
                resp.ContentLength64 = s.Length;
                await s.CopyToAsync(resp.OutputStream);
                resp.Close();
            }
        }

        /// <summary>
        /// Fetches an HLS playlist and points every URI in it, resolved against the playlist's own
        /// URL, back at this proxy: nested playlists at /proxy/hls, everything else at /proxy/stream.
        /// </summary>
        private async Task HandleHlsProxyAsync(HttpListenerRequest req, HttpListenerResponse resp)
        {
            var target = QueryParam(req, "url");
            var ua = QueryParam(req, "ua");
            var reference = QueryParam(req, "ref");
            var slot = QueryParam(req, "slot");
            if (string.IsNullOrEmpty(ua)) ua = CloudAndIptvManager.DefaultIptvUserAgent;
            if (string.IsNullOrWhiteSpace(target)) { resp.StatusCode = 400; resp.Close(); return; }

            // With a slot, this playlist fetch cancels the one already running in that slot;
            // without one it is tied only to server shutdown. Either way the fetch is capped at 15
            // seconds.
            using var cts = !string.IsNullOrWhiteSpace(slot) ? BeginSlotStream(slot) : CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var upstream = new HttpRequestMessage(HttpMethod.Get, target);
            upstream.Headers.TryAddWithoutValidation("User-Agent", ua);
            upstream.Headers.TryAddWithoutValidation("Accept", "*/*");
            if (!string.IsNullOrEmpty(reference)) upstream.Headers.TryAddWithoutValidation("Referer", reference);
            using var upstreamResp = await _streamHttp.SendAsync(upstream, cts.Token);
            string body = await upstreamResp.Content.ReadAsStringAsync();
            // Relative URIs resolve against the URL reached after redirects, falling back to the
            // requested target.
            var baseUri = upstreamResp.RequestMessage?.RequestUri ?? new Uri(target);
            // The ua and ref values are appended to every rewritten URI, so segment and nested
            // playlist fetches send the same headers.
            string extra = "&ua=" + Uri.EscapeDataString(ua) + (string.IsNullOrEmpty(reference) ? "" : "&ref=" + Uri.EscapeDataString(reference));
            string rewrite(string uri)
            {
                string abs = new Uri(baseUri, uri.Trim()).AbsoluteUri;
                // A URL counts as a nested playlist if ".m3u8" appears anywhere in it, including
                // its query string.
                bool nested = abs.IndexOf(".m3u8", StringComparison.OrdinalIgnoreCase) >= 0;
                return (nested ? "/proxy/hls" : "/proxy/stream") + "?url=" + Uri.EscapeDataString(abs) + extra;
            }
            var sb = new StringBuilder();
            foreach (string raw in body.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) sb.Append(line);
                else if (line.StartsWith("#")) sb.Append(Regex.Replace(line, "URI=\"([^\"]*)\"", m => "URI=\"" + rewrite(m.Groups[1].Value) + "\""));
                else sb.Append(rewrite(line));
                sb.Append('\n');
            }
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            // The upstream status is passed through even on an error, along with the rewritten
            // body.
            resp.StatusCode = (int)upstreamResp.StatusCode;
            resp.ContentType = "application/vnd.apple.mpegurl";
            resp.ContentLength64 = data.Length;
            await resp.OutputStream.WriteAsync(data, 0, data.Length);
            resp.Close();
        }

        /// <summary>
        /// One source per slot key, linked to server shutdown; a new stream on a key cancels the
        /// one already running under it.
        /// </summary>
        private CancellationTokenSource BeginSlotStream(string slot)
        {
            // The update delegate captures the source being replaced, and it is cancelled only
            // after the swap. ObjectDisposedException is ignored because the request that owned
            // that source disposes it when it finishes.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            CancellationTokenSource previous = null;
            _slotStreams.AddOrUpdate(slot, cts, (_, old) => { previous = old; return cts; });
            try { previous?.Cancel(); } catch (ObjectDisposedException) { }
            return cts;
        }

        /// <summary>
        /// Removes and cancels the slot's source without disposing it, since its owner does that; a
        /// blank or unknown slot does nothing.
        /// </summary>
        private void AbortSlotStream(string slot)
        {
            if (string.IsNullOrEmpty(slot) || !_slotStreams.TryRemove(slot, out var cts)) return;
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// If no endpoint returns a JSON object, two empty lists come back. Each entry is matched
        /// against up to 40 top-rated local items per spelling, keeping at most ten unlocked items
        /// with distinct ids, in the remote list's order.
        /// </summary>
        private async Task<(List<VodMovieEntity>, List<SeriesEntity>)> ComputeProfileImdbTop10Async(PlaylistEntity pl, PlaylistUserOverlay ov)
        {
            var movies = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            Dictionary<string, object> top = null;
            foreach (string endpoint in _core.CloudEndpoints())
            {
                try
                {
                    top = NewJson().DeserializeObject(await _core.ApiHttp.GetStringAsync(endpoint + "/api/v2/home/imdb-top10")) as Dictionary<string, object>;
                    if (top != null) break;
                }
                catch { }
            }
            if (top == null) return (movies, series);

            foreach (var entry in Top10Entries(top, "movies"))
            {
                var hit = ResolveTop10Entry(entry, c => _core.Sqlite.QueryMovies(pl, ov, "ALL", c, "TOP_RATED", 40), m => m.year);
                // An entry is skipped when it matches nothing, matches a locked item, or matches
                // an item already listed.
                if (hit != null && !hit.isLocked && movies.Count < 10 && movies.All(m => m.streamId != hit.streamId)) movies.Add(hit);
            }
            foreach (var entry in Top10Entries(top, "series"))
            {
                var hit = ResolveTop10Entry(entry, c => _core.Sqlite.QuerySeries(pl, ov, "ALL", c, "TOP_RATED", 40), s => s.year);
                if (hit != null && !hit.isLocked && series.Count < 10 && series.All(s => s.seriesId != hit.seriesId)) series.Add(hit);
            }
            return (movies, series);
        }

        private static IEnumerable<Dictionary<string, object>> Top10Entries(Dictionary<string, object> top, string key)
        {
            // Only object[] values, the form JavaScriptSerializer gives JSON arrays, are read, and
            // items that are not objects are dropped.
            return top.TryGetValue(key, out var list) && list is object[] arr ? arr.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        /// <summary>
        /// The first candidate spelling with any hit decides: its first hit of the entry's year
        /// when both years are known, else its first hit.
        /// </summary>
        private static T ResolveTop10Entry<T>(Dictionary<string, object> entry, Func<string, List<T>> query, Func<T, string> yearOf) where T : class
        {
            int year = TryParseYear(CloudAndIptvManager.Str(entry, "year"));
            foreach (string candidate in BuildResolveSearchCandidates(CloudAndIptvManager.Str(entry, "title"), CloudAndIptvManager.Str(entry, "originalTitle")))
            {
                var hits = query(candidate);
                if (hits.Count == 0) continue;
                // E.g. entry year 2010 with hits from 2008 and 2010 picks the 2010 one; a missing
                // entry year, or no hit from that year, gives the first hit.
                return hits.FirstOrDefault(h => year > 0 && TryParseYear(yearOf(h)) == year) ?? hits[0];
            }
            return null;
        }

        /// <summary>
        /// MaxJsonLength is raised to its maximum so large remote responses can be deserialized.
        /// </summary>
        private static JavaScriptSerializer NewJson() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        /// <summary>The decoded value of a query-string parameter, or null when it is absent.</summary>
        private static string QueryParam(HttpListenerRequest req, string name)
        {
            // Parses RawUrl directly: each '+' becomes a space before unescaping, the first
            // matching key wins, and a key without '=' gives ""; e.g. "?a=x+y&a=z" gives "x y" for
            // a.
            string raw = req.RawUrl ?? "";
            int q = raw.IndexOf('?');
            if (q < 0) return null;
            foreach (string part in raw.Substring(q + 1).Split('&'))
            {
                int eq = part.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                if (key == name) return eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        private static void WriteJson(HttpListenerResponse resp, object obj)
        {
            // Closes the response after writing, so the response cannot be used again.
            byte[] data = Encoding.UTF8.GetBytes(NewJson().Serialize(obj));
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            resp.Close();
        }

        /// <summary>The JSON body as a dictionary; empty, never null, for an empty or non-object body.</summary>
        private static async Task<Dictionary<string, object>> ReadBodyDictAsync(HttpListenerRequest req)
        {
            string body;
            // Disposing the reader also closes the request stream, so the body can be read only
            // once. Malformed JSON is caught and yields an empty dictionary as well.
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            try { if (NewJson().DeserializeObject(body) is Dictionary<string, object> d) return d; } catch { }
            return new Dictionary<string, object>();
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RendaTia
{
    /// <summary>
    /// Owns the persisted profile, the cloud hosts and server-code catalog, device pairing, and the
    /// syncing of playlists into the local SQLite catalogs. StateRevision is incremented on every
    /// visible change so that observers can detect updates by polling.
    /// </summary>
    public class CloudAndIptvManager
    {
        public readonly ResolvedCloudHosts Hosts = new ResolvedCloudHosts();
        /// <summary>
        /// Keys are uppercased on insert and compared case-insensitively, so "ab" and "AB" are the
        /// same code.
        /// </summary>
        public readonly ConcurrentDictionary<string, ServerCodeEntry> ServerCodes = new ConcurrentDictionary<string, ServerCodeEntry>(StringComparer.OrdinalIgnoreCase);
        public PairingStateDto ActivePairing { get; private set; } = new PairingStateDto();

        public readonly string AppDataRoot;
        /// <summary>
        /// There are three clients. The API client decompresses gzip and deflate and times out
        /// after 25 s. The bulk client leaves payloads compressed, so .gz files arrive as raw bytes
        /// for OpenPayloadReader, and allows 3 minutes. The stream client has no timeout because
        /// streams are long-lived.
        /// </summary>
        public readonly HttpClient ApiHttp;
        public readonly HttpClient BulkHttp;
        public readonly HttpClient IptvStreamHttp;
        public readonly WinSqliteTurboManager Sqlite;
        public PersistentProfileState State { get; private set; }
        public bool IsSyncing { get; private set; } = false;
        public string SyncMessage { get; private set; } = "";
        public string PinStatusMessage { get; private set; } = "";
        public long StateRevision { get; private set; } = 1L;
        private readonly object _saveLock = new object();

        public const string DefaultIptvUserAgent = "TiviMates";
        public const string AppVersionName = "2.3.2";
        public const int AppVersionCode = 46;
        /// <summary>
        /// Each new pairing session cancels the token of the one before it, which ends that
        /// session's poll loop at its next delay.
        /// </summary>
        private CancellationTokenSource _pairingCts;
        private System.Threading.Timer _heartbeatTimer;
        /// <summary>
        /// Command ids stay here for the life of the process and across pairing sessions, so a
        /// command id is run at most once per process.
        /// </summary>
        private readonly HashSet<string> _ackedPairCmds = new HashSet<string>(StringComparer.Ordinal);
        private long _revBacking = 1L;
        public void BumpRevision() { Interlocked.Increment(ref UnsafeRevisionRef()); }
        private ref long UnsafeRevisionRef() { StateRevision = Math.Max(StateRevision + 1, Interlocked.Increment(ref _revBacking)); return ref _revBacking; }

        /// <summary>
        /// Channel name lookups are cached as an expiry in Unix ms plus the rows. An empty row list
        /// is a cached "no match".
        /// </summary>
        private readonly ConcurrentDictionary<string, (long exp, List<EpgProgramEntity> rows)> _cloudEpgCache = new ConcurrentDictionary<string, (long, List<EpgProgramEntity>)>(StringComparer.OrdinalIgnoreCase);
        public CloudAndIptvManager()
        {
            // These are process-wide settings and affect every HTTP connection in the app, not
            // just these clients.
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            AppDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaVan");
            Directory.CreateDirectory(AppDataRoot);
            var apiHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                MaxConnectionsPerServer = 32
            };
            ApiHttp = new HttpClient(apiHandler) { Timeout = TimeSpan.FromSeconds(25) };
            ApiHttp.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DefaultIptvUserAgent);
            var bulkHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
                MaxConnectionsPerServer = 32
            };
            BulkHttp = new HttpClient(bulkHandler) { Timeout = TimeSpan.FromMinutes(3) };
            BulkHttp.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DefaultIptvUserAgent);
            IptvStreamHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxConnectionsPerServer = 32 }) { Timeout = Timeout.InfiniteTimeSpan };
            IptvStreamHttp.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DefaultIptvUserAgent);
            Sqlite = new WinSqliteTurboManager(AppDataRoot, BulkHttp);
            // The state is loaded synchronously in the constructor. Failures never throw from here
            // and give a default state instead.
            State = LoadPersistentState();
        }

        /// <summary>
        /// A new serializer is made on each call. The length limit is raised so that large catalogs
        /// and profiles can be read, and the recursion limit caps nesting at 64.
        /// </summary>
        private static JavaScriptSerializer NewJson() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        /// <summary>
        /// Falls back to the first playlist when activePlaylistId matches none. It is null only
        /// when there are no playlists.
        /// </summary>
        public PlaylistEntity? ActivePlaylist => State.playlists.FirstOrDefault(p => p.id == State.activePlaylistId) ?? State.playlists.FirstOrDefault();

        /// <summary>
        /// Creates and stores the overlay on first access, keyed by the id in invariant-culture
        /// text. Each call swaps in fresh case-insensitive copies of the three favorite sets, so a
        /// set taken from an earlier call no longer belongs to the overlay. Other collections are
        /// only filled in when null.
        /// </summary>
        public PlaylistUserOverlay GetOverlay(long playlistId)
        {
            string key = playlistId.ToString(CultureInfo.InvariantCulture);
            lock (_saveLock)
            {
                if (!State.overlays.TryGetValue(key, out var o) || o == null)
                {
                    o = new PlaylistUserOverlay();
                    State.overlays[key] = o;
                }
                o.favChannels = o.favChannels != null ? new HashSet<string>(o.favChannels, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                o.favMovies = o.favMovies != null ? new HashSet<string>(o.favMovies, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                o.favSeries = o.favSeries != null ? new HashSet<string>(o.favSeries, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                o.recentChannels ??= new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                o.movieWatches ??= new Dictionary<string, CloudMovieProgress>(StringComparer.OrdinalIgnoreCase);
                o.episodeWatches ??= new List<EpisodeWatchEntity>();
                o.mediaControls ??= new List<UserMediaControlEntity>();
                o.enrichedMovies ??= new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);
                o.enrichedSeries ??= new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase);
                return o;
            }
        }

        /// <summary>
        /// The overlay fields that LoadPersistentState reads separately from the raw JSON.
        /// </summary>
        private static readonly string[] OverlaySetKeys = { "favChannels", "favMovies", "favSeries" };

        /// <summary>
        /// Loads in two passes. First the JSON is read as a loose tree, and the favorite arrays of
        /// each overlay are pulled out and removed. Then the tree is re-serialized and read into
        /// the typed state, and the favorites are put back as case-insensitive sets. Null
        /// collections are filled with empty ones. A missing file, unreadable JSON or a null result
        /// all give a fresh default state.
        /// </summary>
        private PersistentProfileState LoadPersistentState()
        {
            var file = Path.Combine(AppDataRoot, "profile_v2.json");
            try
            {
                if (File.Exists(file))
                {
                    string json = File.ReadAllText(file, Encoding.UTF8);
                    var ser = NewJson();
                    var favorites = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
                    if (ser.DeserializeObject(json) is Dictionary<string, object> root)
                    {
                        if (root.TryGetValue("overlays", out var ov) && ov is Dictionary<string, object> overlaysObj)
                        {
                            foreach (var kv in overlaysObj)
                            {
                                if (kv.Value is not Dictionary<string, object> od) continue;
                                var sets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                                foreach (string key in OverlaySetKeys)
                                {
                                    if (!od.TryGetValue(key, out var raw)) continue;
                                    // The serializer normally yields object[] for arrays. Any
                                    // other enumerable is flattened. Anything else counts as an
                                    // empty list.
                                    object[] arr = raw switch
                                    {
                                        object[] a => a,
                                        System.Collections.IEnumerable e => e.Cast<object>().ToArray(),
                                        _ => Array.Empty<object>()
                                    };
                                    // Null elements become "" and are then dropped, so the rebuilt
                                    // sets never hold empty ids.
                                    var ids = arr.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList();
                                    sets[key] = ids;
                                    od.Remove(key);
                                }
                                favorites[kv.Key] = sets;
                            }
                        }
                        // Re-serializing without the favorite keys means the typed pass never sees
                        // them. The sets are rebuilt below with the case-insensitive comparer.
                        json = ser.Serialize(root);
                    }
                    var s = ser.Deserialize<PersistentProfileState>(json);
                    if (s != null)
                    {
                        if (s.settings == null) s.settings = new PlayerSettings();
                        if (s.playlists == null) s.playlists = new List<PlaylistEntity>();
                        s.overlays ??= new Dictionary<string, PlaylistUserOverlay>();
                        s.multiViewSlots ??= new List<MultiViewSlotRef>();
                        // Favorites are put back only on overlays that survived the typed pass.
                        // Favorites of any other overlay are dropped.
                        foreach (var pair in favorites)
                        {
                            if (!s.overlays.TryGetValue(pair.Key, out var o) || o == null) continue;
                            if (pair.Value.TryGetValue("favChannels", out var fc)) o.favChannels = new HashSet<string>(fc, StringComparer.OrdinalIgnoreCase);
                            if (pair.Value.TryGetValue("favMovies", out var fm)) o.favMovies = new HashSet<string>(fm, StringComparer.OrdinalIgnoreCase);
                            if (pair.Value.TryGetValue("favSeries", out var fs)) o.favSeries = new HashSet<string>(fs, StringComparer.OrdinalIgnoreCase);
                        }
                        return s;
                    }
                }
            }
            catch (Exception ex)
            {
                // Before the default state is returned, the unreadable file is copied aside with a
                // local-time stamp. The next save would otherwise overwrite it. An existing copy
                // from the same second is left alone, and failures here are ignored.
                try
                {
                    string backup = file + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    if (File.Exists(file) && !File.Exists(backup))
                        File.Copy(file, backup);
                }
                catch { /* ignore */ }
                Console.Error.WriteLine("[LantaVan] profile load failed: " + ex.Message);
            }
            return new PersistentProfileState();
        }

        /// <summary>
        /// The state is serialized to a .tmp file first, so a failure while serializing or writing
        /// leaves the existing profile file as it was. The revision is bumped only after the move
        /// succeeds. Errors are logged and swallowed, and callers are not told. This uses the same
        /// lock as GetOverlay and the overlay merges.
        /// </summary>
        public void SaveState()
        {
            lock (_saveLock)
            {
                try
                {
                    string file = Path.Combine(AppDataRoot, "profile_v2.json");
                    string temp = file + ".tmp";
                    File.WriteAllText(temp, NewJson().Serialize(State), Encoding.UTF8);
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(temp, file);
                    StateRevision++;
                }
                catch (Exception ex) { Console.Error.WriteLine("[LantaVan] profile save failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns at once, and the bootstrap runs in the background. The order matters: PTR hosts
        /// come first because CloudEndpoints and the server-code URLs depend on Hosts, and server
        /// codes come before any sync that needs them. With no playlist, pairing starts. With a
        /// catalog already open, only the counts are refreshed and the custom profile is checked in
        /// the background. Otherwise a full sync runs.
        /// </summary>
        public async Task InitializeAsync()
        {
            _ = Task.Run(async () =>
            {
                await ResolvePtrBootstrapAsync();
                await RefreshServerCodesAsync();
                var active = ActivePlaylist;
                if (active == null)
                {
                    await StartPairingSessionAsync();
                }
                else
                {
                    State.activePlaylistId = active.id;
                    if (Sqlite.GetOpened(active) == null)
                    {
                        try { await SyncPlaylistAsync(active.id, false, null); }
                        catch (Exception ex) { Console.Error.WriteLine("[LantaVan] start-up sync failed: " + ex.Message); }
                    }
                    else
                    {
                        var counts = Sqlite.GetTotalCounts(active);
                        active.channelCount = counts.live; active.vodCount = counts.vod; active.seriesCount = counts.series;
                        SaveState();
                        _ = SyncUserCustomTurboProfileAsync(active.id, false);
                    }
                    _ = HydrateCloudProfileAsync(active);
                }
                // The heartbeat first fires 10 s after the bootstrap and then every 45 s. It
                // starts whether the steps before it succeeded or not.
                _heartbeatTimer = new System.Threading.Timer(async _ => await SendHeartbeatTickAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(45));
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// The LANTAVAN_API variable replaces the whole list. Otherwise the list is ordered and
        /// deduplicated case-insensitively with trailing slashes removed. The resolved API host is
        /// tried first and the PTR fallback host last. Every caller tries endpoints in this order
        /// and stops at the first success.
        /// </summary>
        public List<string> CloudEndpoints()
        {
            string apiOverride = Environment.GetEnvironmentVariable("LANTAVAN_API");
            if (!string.IsNullOrWhiteSpace(apiOverride)) return new List<string> { apiOverride.Trim().TrimEnd('/') };
            var list = new List<string>();
            void add(string? u)
            {
                if (string.IsNullOrWhiteSpace(u)) return;
                string t = u.Trim().TrimEnd('/');
                if (!list.Contains(t, StringComparer.OrdinalIgnoreCase)) list.Add(t);
            }
            add(Hosts.ApiBaseUrl);
            add("https://api.lantavan.example");
            add("https://lantavan.example");
            add("https://lantavan.203-0-113-10.sslip.io");
            if (!string.IsNullOrEmpty(Hosts.fallbackHost)) add("https://" + Hosts.fallbackHost);
            return list;
        }

        /// <summary>
        /// Asks each resolver in turn and stops at the first one that returns any PTR name.
        /// LANTAVAN_DNS, a comma-separated list, replaces the defaults. Each query waits up to 1100
        /// ms, so four silent resolvers delay start-up by about 4.4 s.
        /// </summary>
        private async Task ResolvePtrBootstrapAsync()
        {
            string[] dnsList = { "1.1.1.1", "8.8.8.8", "9.9.9.9", "208.67.222.222" };
            string dnsOverride = Environment.GetEnvironmentVariable("LANTAVAN_DNS");
            if (!string.IsNullOrWhiteSpace(dnsOverride)) dnsList = dnsOverride.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            foreach (string ip in dnsList)
            {
                var ptrs = await Task.Run(() => QueryUdpPtr(ip, "10.113.0.203.in-addr.arpa", 1100));
                if (ptrs.Count > 0)
                {
                    foreach (string ptr in ptrs) ParsePtrRecord(ptr, "udp:" + ip);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a one-question DNS query by hand: a 12-byte header, the name as length-prefixed
        /// ASCII labels ending in a zero byte, then type 12 (PTR) and class 1 (IN). Labels are not
        /// length-checked, so the name must have labels of at most 63 bytes. Any socket error,
        /// timeout or bad resolver address ends in an empty list, never an exception.
        /// </summary>
        private static List<string> QueryUdpPtr(string dnsIp, string domain, int timeoutMs)
        {
            var results = new List<string>();
            try
            {
                using var udp = new System.Net.Sockets.UdpClient();
                udp.Client.SendTimeout = timeoutMs;
                udp.Client.ReceiveTimeout = timeoutMs;
                using var ms = new MemoryStream();
                // The random id runs from 1 to 64999. The reply is accepted only when its first
                // two bytes echo it and it comes from the queried address, so a stray datagram on
                // the port is ignored.
                int id = new Random().Next(1, 65000);
                ms.WriteByte((byte)(id >> 8)); ms.WriteByte((byte)(id & 0xFF));
                // Flags 0x0100 request recursion. The counts that follow are one question and no
                // answer, authority or additional records.
                ms.Write(new byte[] { 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                foreach (string label in domain.Split('.'))
                {
                    byte[] b = Encoding.ASCII.GetBytes(label);
                    ms.WriteByte((byte)b.Length); ms.Write(b, 0, b.Length);
                }
                ms.WriteByte(0); ms.Write(new byte[] { 0x00, 0x0c, 0x00, 0x01 }, 0, 4);
                byte[] query = ms.ToArray();
                udp.Send(query, query.Length, new IPEndPoint(IPAddress.Parse(dnsIp), 53));
                var recv = new IPEndPoint(IPAddress.Any, 0);
                byte[] resp = udp.Receive(ref recv);
                if (recv.Address.Equals(IPAddress.Parse(dnsIp)) && resp.Length >= 2 && resp[0] == (byte)(id >> 8) && resp[1] == (byte)(id & 0xFF)) ParseDnsPacket(resp, results);
            }
            catch { /* ignore UDP fail */ }
            return results;
        }

        /// <summary>
        /// Reads only the counts at header bytes 4-5 (questions) and 6-7 (answers). Questions are
        /// skipped as a name plus 4 bytes of type and class. Each answer is a name plus 10 fixed
        /// bytes: type 2, class 2, TTL 4, data length 2. Parsing stops at the first record that
        /// would run past the buffer, so a truncated reply yields whatever PTR names came before
        /// it.
        /// </summary>
        private static void ParseDnsPacket(byte[] buf, List<string> outPtrs)
        {
            if (buf == null || buf.Length < 12) return;
            int qd = (buf[4] << 8) | buf[5];
            int an = (buf[6] << 8) | buf[7];
            int p = 12;
            // SkipDnsName can return a position past the end on a malformed name; the loop guard
            // and the answer loop's bounds check stop further reads in that case.
            for (int i = 0; i < qd && p < buf.Length; i++) { p = SkipDnsName(buf, p) + 4; }
            for (int i = 0; i < an && p + 10 <= buf.Length; i++)
            {
                p = SkipDnsName(buf, p);
                if (p + 10 > buf.Length) break;
                int type = (buf[p] << 8) | buf[p + 1];
                int rdlen = (buf[p + 8] << 8) | buf[p + 9];
                p += 10;
                if (p + rdlen > buf.Length) break;
                // Only type 12 (PTR) answers are kept; CNAME or other records in the same reply
                // are stepped over by their data length.
                if (type == 12)
                {
                    string ptr = ReadDnsName(buf, p, 0);
                    if (!string.IsNullOrEmpty(ptr)) outPtrs.Add(ptr.TrimEnd('.'));
                }
                p += rdlen;
            }
        }

        /// <summary>
        /// A length byte with the top two bits set is a compression pointer, which is always 2
        /// bytes and always ends the name. A zero byte ends an uncompressed name. The result may
        /// point past the buffer, so every caller must bounds-check it.
        /// </summary>
        private static int SkipDnsName(byte[] b, int p)
        {
            while (p < b.Length)
            {
                int l = b[p] & 0xFF;
                if (l == 0) return p + 1;
                if ((l & 0xC0) == 0xC0) return p + 2;
                p += 1 + l;
            }
            return p;
        }

        /// <summary>
        /// Follows compression pointers recursively. The depth cap of 8 makes a pointer loop end
        /// with a partial name instead of recursing forever. A label that would run past the buffer
        /// stops the read, and the labels read so far are returned.
        /// </summary>
        private static string ReadDnsName(byte[] b, int p, int depth)
        {
            if (depth > 8 || p >= b.Length) return "";
            var sb = new StringBuilder();
            while (p < b.Length)
            {
                int l = b[p] & 0xFF;
                if (l == 0) break;
                if ((l & 0xC0) == 0xC0)
                {
                    if (p + 1 >= b.Length) break;
                    // The offset is the low 14 bits of the two pointer bytes. For example, C0 0C
                    // gives offset 12, the first byte after the header.
                    int ptr = ((l & 0x3F) << 8) | (b[p + 1] & 0xFF);
                    string target = ReadDnsName(b, ptr, depth + 1);
                    if (target.Length > 0) { if (sb.Length > 0) sb.Append('.'); sb.Append(target); }
                    break;
                }
                p++;
                if (p + l > b.Length) break;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(b, p, l));
                p += l;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The PTR name is read as dot-separated tokens in two passes. The first pass takes the
        /// first "SC" group: the token after "SC" is the server code, and the tokens after that, up
        /// to the next "SC", are host labels with "NX" splitting hosts. Only that first group is
        /// stored. Names with fewer than 6 tokens are ignored entirely.
        /// </summary>
        private void ParsePtrRecord(string ptr, string source)
        {
            if (string.IsNullOrWhiteSpace(ptr)) return;
            string[] tokens = ptr.Trim().TrimEnd('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 6) return;

            // The bound leaves room for the code token and at least one host token after "SC". An
            // "SC" among the last two tokens is never treated as a group start.
            for (int i = 0; i < tokens.Length - 2; i++)
            {
                if (string.Equals(tokens[i], "SC", StringComparison.OrdinalIgnoreCase))
                {
                    string code = tokens[i + 1].ToUpperInvariant();
                    // This skips both "SC" and the code, so the inner loop starts at the first
                    // host label.
                    i += 2;
                    var hostTokens = new List<string>();
                    var hosts = new List<string>();
                    for (; i < tokens.Length && !string.Equals(tokens[i], "SC", StringComparison.OrdinalIgnoreCase); i++)
                    {
                        if (string.Equals(tokens[i], "NX", StringComparison.OrdinalIgnoreCase))
                        {
                            if (hostTokens.Count > 0) hosts.Add(DecodePtrHost(string.Join(".", hostTokens)));
                            hostTokens.Clear();
                            continue;
                        }
                        hostTokens.Add(tokens[i]);
                    }
                    if (hostTokens.Count > 0) hosts.Add(DecodePtrHost(string.Join(".", hostTokens)));
                    if (hosts.Count > 0)
                    {
                        ServerCodes[code] = new ServerCodeEntry { code = code, hosts = hosts.Where(h => h.Length > 0).ToList() };
                    }
                    break;
                }
            }

            // The second pass groups the tokens before the first "SC". Everything starts under
            // API, and a marker token opens a new group only once the current group already holds
            // 2 or more labels, so a short host can still contain a label that spells a marker.
            // OTA feeds the CDN group. DB, TMDB and IMG groups are collected but no host is set
            // from them. A marker that repeats appends to its existing group.
            var markers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ST", "DB", "WEB", "FB", "CDN", "OTA", "TMDB", "IMG" };
            var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { ["API"] = new List<string>() };
            string curKey = "API";
            foreach (string t in tokens)
            {
                if (string.Equals(t, "SC", StringComparison.OrdinalIgnoreCase)) break;
                if (markers.Contains(t) && groups[curKey].Count >= 2)
                {
                    curKey = string.Equals(t, "OTA", StringComparison.OrdinalIgnoreCase) ? "CDN" : t.ToUpperInvariant();
                    if (!groups.ContainsKey(curKey)) groups[curKey] = new List<string>();
                }
                else groups[curKey].Add(t);
            }
            // A leading "api" label is dropped only when the API group has 3 or more labels. For
            // example, tokens api, a, b give "a.b", but tokens api and b stay "api.b".
            if (groups["API"].Count >= 3 && string.Equals(groups["API"][0], "api", StringComparison.OrdinalIgnoreCase)) groups["API"].RemoveAt(0);

            string apiHost = string.Join(".", groups["API"]);
            // Each host is overwritten only when its group yields a dotted name. Otherwise the
            // earlier value stays, so a partial record cannot blank a known host.
            if (apiHost.Contains(".")) Hosts.apiHost = apiHost.ToLowerInvariant();
            if (groups.TryGetValue("ST", out var st) && st.Count >= 2) Hosts.storageHost = string.Join(".", st).ToLowerInvariant();
            if (groups.TryGetValue("WEB", out var web) && web.Count >= 2) Hosts.webHost = string.Join(".", web).ToLowerInvariant();
            if (groups.TryGetValue("FB", out var fb) && fb.Count >= 2) Hosts.fallbackHost = string.Join(".", fb).ToLowerInvariant();
            if (groups.TryGetValue("CDN", out var cdn) && cdn.Count >= 2) Hosts.cdnHost = string.Join(".", cdn).ToLowerInvariant();
            Hosts.source = source;
        }

        private static string DecodePtrHost(string raw)
        {
            bool ssl = raw.StartsWith("s--", StringComparison.OrdinalIgnoreCase);
            if (ssl) raw = raw.Substring(3);
            Match portMatch = Regex.Match(raw, @"--p(\d{2,5})$", RegexOptions.IgnoreCase);
            string portSuffix = "";
            if (portMatch.Success)
            {
                portSuffix = ":" + portMatch.Groups[1].Value;
                raw = raw.Substring(0, portMatch.Index);
            }
            else if (!ssl) portSuffix = ":80";
            return (ssl ? "https://" : "http://") + raw + portSuffix;
        }

        /// <summary>
        /// Fetches the server-code catalog from the storage host and then from each API endpoint,
        /// with a millisecond cache-buster. It stops after the first source that parses once the
        /// dictionary holds any entry, including entries added earlier from PTR data. Entries are
        /// replaced whole per code, and codes missing from the catalog are kept.
        /// </summary>
        public async Task RefreshServerCodesAsync()
        {
            long cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var urls = new List<string>();
            // A storage host in the CDN storage API domain is skipped as a direct source.
            if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase))
                urls.Add($"https://{Hosts.storageHost}/config/server_codes.json?t={cacheBuster}");
            foreach (string apiBase in CloudEndpoints())
                urls.Add($"{apiBase}/api/v2/server-codes/catalog?t={cacheBuster}");

            foreach (string url in urls)
            {
                try
                {
                    string raw = await ApiHttp.GetStringAsync(url);
                    object parsed = NewJson().DeserializeObject(raw);
                    // A bare array, or an array wrapped in "serverCodes" or "items", is accepted.
                    // Any other shape moves on to the next URL.
                    object[]? list = parsed as object[]
                                     ?? (parsed is Dictionary<string, object> serverCodeWrapper && serverCodeWrapper.TryGetValue("serverCodes", out object sc) ? sc as object[] : null)
                                     ?? (parsed is Dictionary<string, object> itemWrapper && itemWrapper.TryGetValue("items", out object it) ? it as object[] : null);
                    if (list == null) continue;
                    foreach (var row in list.OfType<Dictionary<string, object>>())
                    {
                        string code = Str(row, "code").ToUpperInvariant();
                        if (string.IsNullOrEmpty(code)) continue;
                        var entry = new ServerCodeEntry
                        {
                            code = code,
                            label = Str(row, "label", "name"),
                            turboDbUrl = Str(row, "turboDbUrl", "turbo_db_url"),
                            turboStorageDbUrl = Str(row, "turboStorageDbUrl"),
                            turboDbMetaUrl = Str(row, "turboDbMetaUrl"),
                            updatedAt = Long(row, "updatedAt", "updated_at")
                        };
                        if (row.TryGetValue("hosts", out var hostsObj) && hostsObj is object[] hostsArr)
                        {
                            foreach (object h in hostsArr)
                            {
                                string normalized = NormalizeProviderUrl(Convert.ToString(h));
                                if (!string.IsNullOrEmpty(normalized) && !entry.hosts.Contains(normalized)) entry.hosts.Add(normalized);
                            }
                        }
                        string primaryHost = NormalizeProviderUrl(Str(row, "primaryHost", "url", "host"));
                        // The primary host goes to the front because callers use hosts[0] as the
                        // server URL.
                        if (!string.IsNullOrEmpty(primaryHost) && !entry.hosts.Contains(primaryHost)) entry.hosts.Insert(0, primaryHost);
                        // A row with no usable host is not stored, so an existing entry for that
                        // code is kept.
                        if (entry.hosts.Count > 0) ServerCodes[code] = entry;
                    }
                    if (!ServerCodes.IsEmpty) return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts a fresh session and cancels the previous poll loop. isLoading stays true until
        /// the create call answers. The first endpoint that returns a code wins. When all fail, the
        /// returned state has isLoading false and no code.
        /// </summary>
        public async Task<PairingStateDto> StartPairingSessionAsync()
        {
            _pairingCts?.Cancel();
            _pairingCts = new CancellationTokenSource();
            var ct = _pairingCts.Token;
            ActivePairing = new PairingStateDto { isLoading = true, pairUrl = Hosts.WebPortalUrl + "/pair" };
            StateRevision++;

            // Only a summary of the non-demo playlists is sent here, without passwords.
            var playlistsPayload = State.playlists.Where(p => p.type != "DEMO").Select(p => new Dictionary<string, object>
            {
                ["id"] = p.id, ["name"] = p.name, ["type"] = p.type, ["serverCode"] = p.serverCode, ["username"] = p.username,
                ["isActive"] = (p.id == State.activePlaylistId), ["channelCount"] = p.channelCount, ["vodCount"] = p.vodCount, ["seriesCount"] = p.seriesCount
            }).ToList();

            string body = NewJson().Serialize(new Dictionary<string, object>
            {
                ["deviceName"] = "LantaVan Windows (" + Environment.MachineName + ")", ["playlists"] = playlistsPayload, ["categories"] = Array.Empty<object>()
            });

            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var resp = await ApiHttp.PostAsync(apiBase + "/api/v2/pair/create", new StringContent(body, Encoding.UTF8, "application/json"), ct);
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    var parsed = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                    // The session may be nested under "session" or "data", or be the response
                    // itself.
                    var d = (parsed?.TryGetValue("session", out var s) == true ? s as Dictionary<string, object> : null)
                            ?? (parsed?.TryGetValue("data", out var dObj) == true ? dObj as Dictionary<string, object> : null) ?? parsed;
                    string code = Str(d, "code");
                    if (string.IsNullOrEmpty(code)) continue;
                    string pairUrl = Str(d, "domainPairUrl", "pairUrl");
                    if (string.IsNullOrEmpty(pairUrl)) pairUrl = Hosts.WebPortalUrl + "/pair?code=" + Uri.EscapeDataString(code);

                    ActivePairing = new PairingStateDto { code = code, pairUrl = pairUrl, status = "pending", isLoading = false };
                    StateRevision++;
                    _ = PollPairingLoopAsync(code, ct);
                    return ActivePairing;
                }
                catch { }
            }
            ActivePairing.isLoading = false;
            StateRevision++;
            return ActivePairing;
        }

        /// <summary>
        /// Polls every 2.2 s until cancelled. Each tick tries endpoints until one returns a
        /// parsable object. Cancellation is seen only at the delay, because the GET itself takes no
        /// token.
        /// </summary>
        private async Task PollPairingLoopAsync(string code, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(2200, ct);
                    foreach (string apiBase in CloudEndpoints())
                    {
                        try
                        {
                            string raw = await ApiHttp.GetStringAsync(apiBase + "/api/v2/pair/poll/" + Uri.EscapeDataString(code));
                            var parsed = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                            var d = (parsed?.TryGetValue("data", out var dObj) == true ? dObj as Dictionary<string, object> : null) ?? parsed;
                            if (d == null) continue;
                            string status = Str(d, "status");
                            var challenges = new List<string>();
                            if (d.TryGetValue("challengeNumbers", out var chObj) && chObj is object[] chArr)
                            {
                                foreach (object c in chArr) { string val = Convert.ToString(c)?.Trim(); if (!string.IsNullOrEmpty(val)) challenges.Add(val); }
                            }
                            ActivePairing.status = status;
                            ActivePairing.challengeNumbers = challenges;
                            StateRevision++;

                            List<string> ackedNow = new List<string>();
                            if (d.TryGetValue("commands", out var cmdsObj) && cmdsObj is object[] cmds)
                            {
                                foreach (var cmd in cmds.OfType<Dictionary<string, object>>())
                                {
                                    string cid = Str(cmd, "id", "commandId");
                                    // Commands with an id run once and are acknowledged. Commands
                                    // without an id run on every poll that lists them and are
                                    // never acknowledged.
                                    if (string.IsNullOrEmpty(cid) || _ackedPairCmds.Add(cid))
                                    {
                                        await ExecutePairingCommandAsync(cmd);
                                        if (!string.IsNullOrEmpty(cid)) ackedNow.Add(cid);
                                    }
                                }
                            }

                            if ((status == "completed" || status == "submitted") && d.TryGetValue("payload", out var payObj) && payObj is Dictionary<string, object> payload)
                            {
                                // A completed payload is applied once per code and account. For
                                // example, code "ABC" with username "u1" gives the key
                                // "single_ABC_u1".
                                string cmdId = "single_" + code + "_" + Str(payload, "username", "m3uUrl", "serverCode");
                                if (_ackedPairCmds.Add(cmdId))
                                {
                                    await AddOrUpdateFromPairedPayloadAsync(0, payload);
                                }
                            }

                            // Only the ids run during this tick are acknowledged.
                            if (ackedNow.Count > 0) await AckPairedDeviceSyncAsync(code, ackedNow);
                            break;
                        }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// The action comes from "action" or "type", lowercased. Playlist data comes from a nested
        /// "playlist" object, or from the command itself when there is none. update, delete and
        /// activate need a playlistId above 0. sync defaults to the active playlist. Unknown
        /// actions are ignored.
        /// </summary>
        private async Task ExecutePairingCommandAsync(Dictionary<string, object> cmd)
        {
            string action = Str(cmd, "action", "type").ToLowerInvariant();
            long pid = Long(cmd, "playlistId");
            Dictionary<string, object> pl = cmd.TryGetValue("playlist", out var pObj) ? pObj as Dictionary<string, object> : cmd;
            switch (action)
            {
                case "add": await AddOrUpdateFromPairedPayloadAsync(0, pl); break;
                case "update":
                    if (pid > 0) await AddOrUpdateFromPairedPayloadAsync(pid, pl);
                    break;
                case "delete":
                    if (pid > 0) DeletePlaylist(pid);
                    break;
                case "activate":
                    if (pid > 0) await SwitchPlaylistAsync(pid);
                    break;
                case "sync":
                    var target = pid > 0 ? State.playlists.FirstOrDefault(x => x.id == pid) : ActivePlaylist;
                    if (target != null) await SyncPlaylistAsync(target.id, true);
                    break;
            }
        }

        /// <summary>
        /// Maps a cloud payload onto a playlist. It creates a new playlist when existingId is 0 or
        /// not found, makes the result the only active playlist, saves, and then awaits a forced
        /// sync. Returns null only for a null payload.
        /// </summary>
        public async Task<PlaylistEntity?> AddOrUpdateFromPairedPayloadAsync(long existingId, Dictionary<string, object>? p)
        {
            if (p == null) return null;
            string name = Str(p, "name", "playlistName");
            string typeRaw = Str(p, "type").ToUpperInvariant();
            string sc = Str(p, "serverCode", "server_code").ToUpperInvariant();
            string suRaw = Str(p, "serverUrl", "server_url").Trim();
            string su = NormalizeProviderUrl(suRaw);
            string m3u = NormalizeProviderUrl(Str(p, "m3uUrl", "m3u_url"), false);
            string epg = NormalizeProviderUrl(Str(p, "epgUrl", "epg_url"), false);
            string mac = Str(p, "macAddress", "mac_address").ToUpperInvariant();
            string user = Str(p, "username");
            string pass = Str(p, "password");
            // Keeping the backup is the default when the key is absent.
            bool keepBackup = !p.ContainsKey("keepProfileBackup") || Convert.ToBoolean(p["keepProfileBackup"]);
            string allowedPfx = "";
            if (p.TryGetValue("allowedPrefixes", out var pfxObj))
            {
                if (pfxObj is object[] pfxArr) allowedPfx = string.Join("|", pfxArr.Select(x => Convert.ToString(x)?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
                else allowedPfx = Convert.ToString(pfxObj) ?? "";
            }

            // A short server URL with no dot is taken as a server code. For example, serverUrl
            // "abc12" becomes server code "ABC12", and the URL is cleared.
            if (string.IsNullOrEmpty(sc) && !string.IsNullOrEmpty(suRaw) && !suRaw.Contains(".") && suRaw.Length <= 12)
            {
                sc = Regex.Replace(suRaw, @"^https?://", "", RegexOptions.IgnoreCase).Trim('/').ToUpperInvariant();
                su = "";
            }

            if (!string.IsNullOrEmpty(sc))
            {
                if (!ServerCodes.TryGetValue(sc, out var svr) || svr.hosts.Count == 0) await RefreshServerCodesAsync();
                // A known server code always overrides any URL from the payload with its first
                // host.
                if (ServerCodes.TryGetValue(sc, out svr) && svr.hosts.Count > 0) su = svr.hosts[0];
            }

            // An explicit M3U type wins. Otherwise, if there is no M3U URL, or there is a username
            // or server code, the type is STALKER when named so or when a MAC is given, else
            // XTREAM. For example, an M3U URL with no user and no code gives M3U.
            string resolvedType = typeRaw.Contains("M3U") ? "M3U" :
                                  (string.IsNullOrEmpty(m3u) || !string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(sc)) ? (typeRaw.Contains("STALKER") || !string.IsNullOrEmpty(mac) ? "STALKER" : "XTREAM") : "M3U";

            var target = existingId > 0 ? State.playlists.FirstOrDefault(x => x.id == existingId) : null;
            // The old account key and the backup are taken before any field is overwritten, so the
            // old overlay can be carried to the new account.
            string oldAccountKey = target != null ? DeriveAccountProfileKey(target) : "";
            CloudSyncData? backupPayload = (target != null && keepBackup) ? BuildCloudSyncPayload(target) : null;

            if (target == null)
            {
                // The id of a new playlist is the current Unix time in ms.
                target = new PlaylistEntity { id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                State.playlists.Add(target);
            }

            target.name = string.IsNullOrWhiteSpace(name) ? (string.IsNullOrEmpty(sc) ? "LantaVan Playlist" : "LantaVan " + sc) : name.Trim();
            target.type = resolvedType;
            target.serverCode = sc;
            target.serverUrl = su;
            target.m3uUrl = m3u;
            target.epgUrl = epg;
            target.macAddress = mac;
            target.username = user;
            target.password = pass;
            target.allowedPrefixes = allowedPfx;
            // The stream format is reset to the global default on every add or update.
            target.streamFormat = State.settings.defaultStreamFormat;
            Dictionary<string, object>? directTurboDict = null;
            {
                string ck = Str(p, "customTurboKey", "custom_turbo_key").ToUpperInvariant();
                // Custom build data is taken only for "CUST_" keys and is passed to the sync, so
                // the sync mounts it without compiling again.
                if (!string.IsNullOrEmpty(ck) && ck.StartsWith("CUST_"))
                {
                    long builtAt = Long(p, "customTurboBuiltAt", "custom_turbo_built_at");
                    string hash = Str(p, "customTurboHash", "custom_turbo_hash");
                    target.customTurboKey = ck;
                    target.customTurboBuiltAt = builtAt;
                    target.customTurboHash = hash;
                    directTurboDict = new Dictionary<string, object>
                    {
                        ["isCustomized"] = true,
                        ["customKey"] = ck,
                        ["builtAt"] = builtAt,
                        ["hash"] = hash,
                        ["dbUrl"] = Str(p, "customTurboDbUrl"),
                        ["storageDbUrl"] = Str(p, "customTurboStorageUrl"),
                        ["metaUrl"] = Str(p, "customTurboMetaUrl")
                    };
                }
            }

            State.activePlaylistId = target.id;
            foreach (var x in State.playlists) x.isActive = (x.id == target.id);
            SaveState();

            string newAccountKey = DeriveAccountProfileKey(target);
            // When the account identity changed, the old profile is pushed in the background under
            // the new account key and link key, so history follows the new credentials.
            if (backupPayload != null && !string.IsNullOrEmpty(oldAccountKey) && !string.IsNullOrEmpty(newAccountKey) && oldAccountKey != newAccountKey)
            {
                backupPayload.playlists = new List<PlaylistEntity> { target };
                _ = PushCloudBackupKeyAsync(newAccountKey, backupPayload);
                string linkKey = DeriveLinkSyncKey(target);
                if (!string.IsNullOrEmpty(linkKey)) _ = PushCloudBackupKeyAsync(linkKey, backupPayload);
            }

            await SyncPlaylistAsync(target.id, forceRefresh: true, preBuiltDirectTurbo: directTurboDict);
            _ = HydrateCloudProfileAsync(target);
            return target;
        }

        private async Task AckPairedDeviceSyncAsync(string code, List<string> ackedIds)
        {
            var playlists = State.playlists.Where(p => p.type != "DEMO").Select(p => new Dictionary<string, object>
            {
                ["id"] = p.id, ["name"] = p.name, ["type"] = p.type, ["serverCode"] = p.serverCode, ["username"] = p.username,
                ["isActive"] = (p.id == State.activePlaylistId), ["channelCount"] = p.channelCount, ["vodCount"] = p.vodCount, ["seriesCount"] = p.seriesCount
            }).ToList();
            string body = NewJson().Serialize(new Dictionary<string, object> { ["code"] = code, ["playlists"] = playlists, ["categories"] = Array.Empty<object>(), ["ackedCommandIds"] = ackedIds });
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var resp = await ApiHttp.PostAsync(apiBase + "/api/v2/pair/device-sync", new StringContent(body, Encoding.UTF8, "application/json"));
                    if (resp.IsSuccessStatusCode) return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Stable identity of the provider account, used as the cloud backup key. M3U uses the URL
        /// without a forced port. Stalker uses the URL with ":80" forced plus the uppercase MAC.
        /// Every other type is treated as Xtream: the server code if set, otherwise the URL, then
        /// the lowercase username and the password with its case kept. Any change to this
        /// normalization changes every key and detaches existing cloud backups.
        /// </summary>
        public static string DeriveAccountProfileKey(PlaylistEntity? pl)
        {
            if (pl == null || pl.type == "DEMO") return "";
            string input = pl.type switch
            {
                "M3U" => "m3u|" + NormalizeProviderUrl(pl.m3uUrl, false).ToLowerInvariant(),
                "STALKER" => "stalker|" + NormalizeProviderUrl(pl.serverUrl).ToLowerInvariant() + "|" + (pl.macAddress ?? "").Trim().ToUpperInvariant(),
                _ => "xtream|" + (!string.IsNullOrWhiteSpace(pl.serverCode) ? "sc:" + pl.serverCode.Trim().ToUpperInvariant() : NormalizeProviderUrl(pl.serverUrl).ToLowerInvariant()) + "|" + (pl.username ?? "").Trim().ToLowerInvariant() + "|" + (pl.password ?? "").Trim()
            };
            // The result is "ACCT-" plus the first 28 hex digits of the SHA-256, uppercased, for
            // 33 characters in all. Demo and null playlists give an empty key, and callers treat
            // an empty key as "no cloud profile".
            return "ACCT-" + Sha256Hex(input).Substring(0, 28).ToUpperInvariant();
        }

        /// <summary>
        /// Turns the account key into an 8-digit code shown as "NNNN-NNNN". The first 8 hash bytes
        /// are read big-endian and shifted right one bit to keep 63 bits. Taking that modulo
        /// 90,000,000 and adding 10,000,000 always gives 10000000 to 99999999. For example, a
        /// remainder of 2,345,678 gives 12345678, shown as "1234-5678".
        /// </summary>
        public static string DeriveShortLinkCode(PlaylistEntity? pl)
        {
            string ak = DeriveAccountProfileKey(pl);
            if (string.IsNullOrEmpty(ak)) return "";
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ak));
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | hash[i];
            ulong n = (v >> 1) % 90000000UL + 10000000UL;
            string digits = n.ToString(CultureInfo.InvariantCulture);
            return digits.Substring(0, 4) + "-" + digits.Substring(4, 4);
        }

        public static string DeriveLinkSyncKey(PlaylistEntity? pl)
        {
            // The result is "" when there is no account key, because the short code is then empty
            // and fails the length check.
            string digits = DeriveShortLinkCode(pl).Replace("-", "");
            if (digits.Length != 8) return "";
            return "LINK-" + digits;
        }

        /// <summary>
        /// Lets users type a link code with or without dashes or a prefix. Exactly 8 digits
        /// anywhere in the text maps to "LINK-" plus those digits, so "1234-5678" and
        /// "link-1234-5678" both become "LINK-12345678". ACCT- and TVM- keys are excluded because
        /// their hex can also hold exactly 8 digits. Any other text is returned uppercased and
        /// unchanged.
        /// </summary>
        public static string NormalizeUserSyncKey(string? input)
        {
            string t = (input ?? "").Trim().ToUpperInvariant();
            string digitsOnly = new string(t.Where(char.IsDigit).ToArray());
            if (digitsOnly.Length == 8 && !t.StartsWith("ACCT-") && !t.StartsWith("TVM-")) return "LINK-" + digitsOnly;
            return t;
        }

        /// <summary>
        /// Restores from a link key or an account key. Keys shorter than 6 characters after
        /// normalization are rejected before any sync state changes. Restored playlists are matched
        /// to local ones by account key. Unmatched ones are added, given a new id when theirs is
        /// not positive. The overlay data is applied to each of them.
        /// </summary>
        public async Task<(bool ok, string msg)> LinkDeviceByKeyAsync(string rawKey)
        {
            string key = NormalizeUserSyncKey(rawKey);
            if (key.Length < 6) return (false, "Invalid Link Key.");

            IsSyncing = true;
            SyncMessage = "Restoring cloud profile from Link Key…";
            StateRevision++;

            try
            {
                var data = await PullCloudBackupKeyAsync(key);
                // A 404 from any endpoint also lands here as "not found".
                if (data == null) return (false, "No cloud backup found for key " + rawKey.Trim());

                if (data.playlists != null && data.playlists.Count > 0)
                {
                    foreach (var rp in data.playlists.Where(x => x.type != "DEMO"))
                    {
                        var local = State.playlists.FirstOrDefault(x => DeriveAccountProfileKey(x) == DeriveAccountProfileKey(rp));
                        if (local == null)
                        {
                            if (rp.id <= 0) rp.id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + new Random().Next(1, 999);
                            State.playlists.Add(rp);
                            local = rp;
                        }
                        ApplyCloudSyncToOverlay(local.id, data);
                    }
                    // The active playlist is the first one in the whole list flagged isActive,
                    // else the first playlist.
                    var active = State.playlists.FirstOrDefault(x => x.isActive) ?? State.playlists[0];
                    State.activePlaylistId = active.id;
                    SaveState();
                    await SyncPlaylistAsync(active.id);
                    return (true, "Device linked & playlist restored!");
                }

                if (ActivePlaylist != null)
                {
                    ApplyCloudSyncToOverlay(ActivePlaylist.id, data);
                    SaveState();
                    return (true, "Profile restored!");
                }
                return (false, "Backup contained no playlists.");
            }
            finally
            {
                IsSyncing = false;
                SyncMessage = "";
                StateRevision++;
            }
        }

        /// <summary>
        /// Newest first, capped at 60 recent channels, 100 movie progress entries and 120 episode
        /// entries. Favorites and all non-demo playlists are sent in full.
        /// </summary>
        public CloudSyncData BuildCloudSyncPayload(PlaylistEntity pl)
        {
            var ov = GetOverlay(pl.id);
            return new CloudSyncData
            {
                favoriteChannelIds = ov.favChannels.ToList(), favoriteMovieIds = ov.favMovies.ToList(), favoriteSeriesIds = ov.favSeries.ToList(),
                recentChannelStreamIds = ov.recentChannels.OrderByDescending(x => x.Value).Select(x => x.Key).Take(60).ToList(),
                movieWatchProgress = ov.movieWatches.Values.OrderByDescending(x => x.lastWatchedAt).Take(100).ToList(),
                mediaControls = ov.mediaControls,
                parentalPin = State.settings.parentalPin, defaultSubtitleLanguage = State.settings.defaultSubtitleLanguage, defaultAudioLanguage = State.settings.defaultAudioLanguage,
                playlists = State.playlists.Where(x => x.type != "DEMO").ToList(),
                episodeWatches = ov.episodeWatches.OrderByDescending(x => x.lastWatchedAt).Take(120).ToList(),
                updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }

        /// <summary>
        /// Merge rules: favorites are unioned. Recent channels get synthetic timestamps so the
        /// incoming order is kept. Movie progress replaces local entries by stream id whatever
        /// their time. Episode and media-control lists replace local ones wholesale only when
        /// non-empty. Settings are taken only while the local value is still the default ("0000"
        /// PIN, "auto" languages). A null payload changes nothing.
        /// </summary>
        private void ApplyCloudSyncToOverlay(long playlistId, CloudSyncData? data)
        {
            if (data == null) return;
            var ov = GetOverlay(playlistId);
            lock (_saveLock)
            {
                if (data.favoriteChannelIds != null) foreach (var id in data.favoriteChannelIds) ov.favChannels.Add(id);
                if (data.favoriteMovieIds != null) foreach (var id in data.favoriteMovieIds) ov.favMovies.Add(id);
                if (data.favoriteSeriesIds != null) foreach (var id in data.favoriteSeriesIds) ov.favSeries.Add(id);
                if (data.recentChannelStreamIds != null)
                {
                    long baseTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The first id gets "now" and each later one a second less. For example, ids
                    // A, B, C become now, now-1, now-2, and sorting newest first rebuilds A, B, C.
                    for (int i = 0; i < data.recentChannelStreamIds.Count; i++) ov.recentChannels[data.recentChannelStreamIds[i]] = baseTs - i;
                }
                if (data.movieWatchProgress != null)
                {
                    foreach (var mp in data.movieWatchProgress) if (!string.IsNullOrEmpty(mp.streamId)) ov.movieWatches[mp.streamId] = mp;
                }
                if (data.episodeWatches != null && data.episodeWatches.Count > 0) ov.episodeWatches = data.episodeWatches;
                if (data.mediaControls != null && data.mediaControls.Count > 0) ov.mediaControls = data.mediaControls;
                // Only a 4-character PIN is taken, and only over the local "0000", so a PIN the
                // user has set locally is never replaced from the cloud.
                if (!string.IsNullOrEmpty(data.parentalPin) && data.parentalPin.Length == 4 && State.settings.parentalPin == "0000") State.settings.parentalPin = data.parentalPin;
                if (!string.IsNullOrEmpty(data.defaultSubtitleLanguage) && State.settings.defaultSubtitleLanguage == "auto") State.settings.defaultSubtitleLanguage = data.defaultSubtitleLanguage;
                if (!string.IsNullOrEmpty(data.defaultAudioLanguage) && State.settings.defaultAudioLanguage == "auto") State.settings.defaultAudioLanguage = data.defaultAudioLanguage;
            }
        }

        /// <summary>
        /// Pulls first, then pushes, so the pushed payload already contains the merged cloud data.
        /// The push covers the active playlist, which may differ from pl.
        /// </summary>
        public async Task HydrateCloudProfileAsync(PlaylistEntity? pl)
        {
            if (pl == null || pl.type == "DEMO") return;
            string key = DeriveAccountProfileKey(pl);
            if (string.IsNullOrEmpty(key)) return;
            var bundle = await PullCloudBackupKeyAsync(key);
            if (bundle != null) { ApplyCloudSyncToOverlay(pl.id, bundle); SaveState(); }
            await PushActiveProfileBackupAsync();
        }

        public async Task PushActiveProfileBackupAsync()
        {
            var pl = ActivePlaylist;
            if (pl == null || pl.type == "DEMO") return;
            var payload = BuildCloudSyncPayload(pl);
            string key = DeriveAccountProfileKey(pl);
            string lk = DeriveLinkSyncKey(pl);
            if (!string.IsNullOrEmpty(key)) await PushCloudBackupKeyAsync(key, payload);
            if (!string.IsNullOrEmpty(lk)) await PushCloudBackupKeyAsync(lk, payload);
        }

        /// <summary>
        /// The key is sent in the body, the query and a header. Endpoints are tried in order until
        /// one returns 2xx. Failures are silent.
        /// </summary>
        private async Task PushCloudBackupKeyAsync(string key, CloudSyncData data)
        {
            string body = NewJson().Serialize(new Dictionary<string, object> { ["syncKey"] = key, ["data"] = data });
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, apiBase + "/api/v2/sync/push?syncKey=" + Uri.EscapeDataString(key));
                    req.Headers.TryAddWithoutValidation("X-Sync-Key", key);
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var resp = await ApiHttp.SendAsync(req);
                    if (resp.IsSuccessStatusCode) return;
                }
                catch { }
            }
        }

        /// <summary>
        /// A 404 means no backup exists and ends the search at once. Other failures try the next
        /// endpoint. The payload may sit under "data" or "payload", or be the whole object. It is
        /// re-serialized to map it onto CloudSyncData.
        /// </summary>
        private async Task<CloudSyncData?> PullCloudBackupKeyAsync(string key)
        {
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, apiBase + "/api/v2/sync/pull/" + Uri.EscapeDataString(key));
                    req.Headers.TryAddWithoutValidation("X-Sync-Key", key);
                    using var resp = await ApiHttp.SendAsync(req);
                    if (resp.StatusCode == HttpStatusCode.NotFound) return null;
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    var parsed = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                    object? payload = (parsed?.TryGetValue("data", out var d) == true ? d : null) ?? (parsed?.TryGetValue("payload", out var p) == true ? p : null) ?? parsed;
                    if (payload != null) return NewJson().Deserialize<CloudSyncData>(NewJson().Serialize(payload));
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Unlike ApplyCloudSyncToOverlay, this merge goes entry by entry by lastWatchedAt. The
        /// cloud entry wins only when strictly newer, so on a tie the local one is kept. Entries
        /// with an empty id are skipped. State is saved only if something changed.
        /// </summary>
        public async Task QueryContinueWatchingAsync()
        {
            var pl = ActivePlaylist;
            if (pl == null || pl.type == "DEMO") return;
            var data = await PullCloudBackupKeyAsync(DeriveAccountProfileKey(pl));
            if (data == null) return;
            var ov = GetOverlay(pl.id);
            bool changed = false;
            foreach (var mp in data.movieWatchProgress ?? new List<CloudMovieProgress>())
            {
                if (string.IsNullOrEmpty(mp.streamId) || (ov.movieWatches.TryGetValue(mp.streamId, out var localMovie) && localMovie.lastWatchedAt >= mp.lastWatchedAt)) continue;
                ov.movieWatches[mp.streamId] = mp; changed = true;
            }
            foreach (var ew in data.episodeWatches ?? new List<EpisodeWatchEntity>())
            {
                var localEpisode = ov.episodeWatches.FirstOrDefault(x => x.episodeId == ew.episodeId);
                if (string.IsNullOrEmpty(ew.episodeId) || (localEpisode != null && localEpisode.lastWatchedAt >= ew.lastWatchedAt)) continue;
                if (localEpisode != null) ov.episodeWatches.Remove(localEpisode);
                ov.episodeWatches.Add(ew); changed = true;
            }
            if (changed) SaveState();
        }

        /// <summary>
        /// Reports the account and the known custom build to the cloud. "deleted" removes the
        /// playlist. "override" is applied only for a version newer than the last one applied, and
        /// the version is recorded before the apply, so the same version is never applied twice. A
        /// customTurbo block is applied in the background. The first 2xx endpoint ends the tick.
        /// </summary>
        private async Task SendHeartbeatTickAsync()
        {
            var pl = ActivePlaylist;
            if (pl == null || pl.type == "DEMO") return;
            string body = NewJson().Serialize(new Dictionary<string, object>
            {
                ["syncKey"] = DeriveAccountProfileKey(pl), ["linkKey"] = DeriveLinkSyncKey(pl), ["linkCode"] = DeriveShortLinkCode(pl), ["username"] = pl.username, ["password"] = pl.password, ["playlistName"] = pl.name, ["playlistType"] = pl.type.ToLowerInvariant(),
                ["serverCode"] = pl.serverCode, ["serverUrl"] = pl.serverUrl, ["m3uUrl"] = pl.m3uUrl, ["epgUrl"] = pl.epgUrl, ["macAddress"] = pl.macAddress, ["allowedPrefixes"] = pl.allowedPrefixes,
                ["deviceName"] = "Windows PC (" + Environment.MachineName + ")", ["appVersion"] = AppVersionName,
                ["lastAppliedOverrideAt"] = State.lastAppliedOverrideAt, ["knownCustomBuiltAt"] = pl.customTurboBuiltAt, ["knownCustomHash"] = pl.customTurboHash ?? ""
            });
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var resp = await ApiHttp.PostAsync(apiBase + "/api/v2/users/heartbeat", new StringContent(body, Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    var parsed = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                    string status = Str(parsed, "status");
                    if (status == "deleted") { DeletePlaylist(pl.id); return; }
                    if (status == "override" && parsed != null && parsed.TryGetValue("override", out var ovr) && ovr is Dictionary<string, object> oDict)
                    {
                        long version = Long(oDict, "overrideUpdatedAt");
                        if (version > State.lastAppliedOverrideAt)
                        {
                            State.lastAppliedOverrideAt = version;
                            await AddOrUpdateFromPairedPayloadAsync(pl.id, oDict);
                        }
                        return;
                    }
                    if (parsed != null && parsed.TryGetValue("customTurbo", out var ctObj) && ctObj is Dictionary<string, object> ctDict)
                    {
                        _ = ApplyServerCustomTurboDictAsync(pl.id, ctDict);
                    }
                    return;
                }
                catch { }
            }
        }

        /// <summary>
        /// DEMO builds a local catalog. M3U without a server code tries a server-trimmed custom DB
        /// and falls back to parsing the raw M3U. Server-code playlists use the cached mount unless
        /// forced, then the shared turbo DB, then the fast TSV feed. URL-based playlists use a
        /// CUST_ mount, then a compiled DB, then the provider API. Exceptions propagate to the
        /// caller, but the finally block always clears the sync flags.
        /// </summary>
        public async Task SyncPlaylistAsync(long playlistId, bool forceRefresh = false, Dictionary<string, object>? preBuiltDirectTurbo = null)
        {
            var pl = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (pl == null) return;
            IsSyncing = true; SyncMessage = "Syncing " + pl.name + "…"; StateRevision++;
            bool compiledDirectFreshNow = false;
            try
            {
                if (pl.type == "DEMO") { BuildDemoSqlite(pl); }
                else if (pl.type == "M3U")
                {
                    OpenedCatalogDb? mountedM3u = null;
                    if (string.IsNullOrEmpty(pl.serverCode) && !string.IsNullOrWhiteSpace(pl.m3uUrl) && pl.m3uUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // A prebuilt dictionary from the pairing payload skips both reuse of the
                        // mount and the compile step.
                        var ctDict = preBuiltDirectTurbo;
                        if (ctDict == null && !forceRefresh && !string.IsNullOrEmpty(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase))
                            mountedM3u = Sqlite.GetOpened(pl);
                        if (mountedM3u == null)
                        {
                            if (ctDict == null)
                            {
                                SyncMessage = "Trimming M3U playlist & EPG on Bunny Turbo…";
                                StateRevision++;
                                ctDict = await CompileDirectNonServerCodeTurboAsync(pl);
                            }
                            if (ctDict != null)
                            {
                                string ck = Str(ctDict, "customKey").ToUpperInvariant();
                                if (!string.IsNullOrEmpty(ck))
                                {
                                    var dl = BuildUserCustomTurboDbUrls(ck, ctDict);
                                    mountedM3u = await Sqlite.DownloadAndMountTurboDbAsync(ck, dl, msg => { SyncMessage = msg; StateRevision++; });
                                    if (mountedM3u != null)
                                    {
                                        string oldK = pl.customTurboKey; pl.customTurboKey = ck; pl.customTurboHash = Str(ctDict, "hash");
                                        long b = Long(ctDict, "builtAt"); pl.customTurboBuiltAt = b > 0 ? b : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                        // The old custom DB is removed only after the new one has
                                        // mounted and only if its key differs, so a failed
                                        // download keeps the previous catalog.
                                        if (!string.IsNullOrEmpty(oldK) && !string.Equals(oldK, ck, StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldK);
                                        compiledDirectFreshNow = true;
                                    }
                                }
                            }
                        }
                    }
                    if (mountedM3u == null) await SyncM3uToSqliteAsync(pl);
                }
                else
                {
                    if (!string.IsNullOrEmpty(pl.serverCode))
                    {
                        if (!ServerCodes.TryGetValue(pl.serverCode, out var svr) || svr.hosts.Count == 0) await RefreshServerCodesAsync();
                        if (ServerCodes.TryGetValue(pl.serverCode, out svr) && svr.hosts.Count > 0)
                        {
                            pl.serverHosts = string.Join("|", svr.hosts);
                            if (string.IsNullOrEmpty(pl.serverUrl)) pl.serverUrl = svr.hosts[0];
                        }
                    }
                    // The account status refresh runs in the background and does not hold up the
                    // catalog sync.
                    _ = RefreshXtreamAccountInfoAsync(pl);
                    OpenedCatalogDb? mounted = null;
                    if (!string.IsNullOrEmpty(pl.serverCode))
                    {
                        if (!forceRefresh) mounted = Sqlite.GetOpened(pl);
                        if (mounted == null)
                        {
                            var urls = BuildTurboDbUrls(pl.serverCode);
                            mounted = await Sqlite.DownloadAndMountTurboDbAsync(pl.serverCode, urls, msg => { SyncMessage = msg; StateRevision++; });
                        }
                        if (mounted == null) mounted = await TrySyncFastTsvToSqliteAsync(pl);
                    }
                    else if (!string.IsNullOrWhiteSpace(pl.serverUrl))
                    {
                        if (!forceRefresh && !string.IsNullOrEmpty(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase))
                            mounted = Sqlite.GetOpened(pl);
                        if (mounted == null)
                        {
                            var ctDict = preBuiltDirectTurbo;
                            if (ctDict == null)
                            {
                                SyncMessage = "Trimming playlist & XMLTV EPG on Bunny Turbo…";
                                StateRevision++;
                                ctDict = await CompileDirectNonServerCodeTurboAsync(pl);
                            }
                            if (ctDict != null)
                            {
                                string ck = Str(ctDict, "customKey").ToUpperInvariant();
                                if (!string.IsNullOrEmpty(ck))
                                {
                                    var dl = BuildUserCustomTurboDbUrls(ck, ctDict);
                                    mounted = await Sqlite.DownloadAndMountTurboDbAsync(ck, dl, msg => { SyncMessage = msg; StateRevision++; });
                                    if (mounted != null)
                                    {
                                        string oldK = pl.customTurboKey; pl.customTurboKey = ck; pl.customTurboHash = Str(ctDict, "hash");
                                        long b = Long(ctDict, "builtAt"); pl.customTurboBuiltAt = b > 0 ? b : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                        if (!string.IsNullOrEmpty(oldK) && !string.Equals(oldK, ck, StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldK);
                                        compiledDirectFreshNow = true;
                                    }
                                }
                            }
                        }
                    }
                    if (mounted == null) await SyncDirectXtreamToSqliteAsync(pl);
                }
                var cnt = Sqlite.GetTotalCounts(pl); pl.channelCount = cnt.live; pl.vodCount = cnt.vod; pl.seriesCount = cnt.series; pl.lastSyncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SaveState();
                // The profile check is skipped after a fresh compile because that build is already
                // current. A forced sync of a server-code playlist waits for it; otherwise it runs
                // in the background.
                if (!compiledDirectFreshNow && (pl.type == "XTREAM" || (pl.type == "M3U" && !string.IsNullOrEmpty(pl.customTurboKey))))
                {
                    if (forceRefresh && !string.IsNullOrEmpty(pl.serverCode))
                        await SyncUserCustomTurboProfileAsync(pl.id, true);
                    else
                        _ = SyncUserCustomTurboProfileAsync(pl.id, false);
                }
            }
            finally { IsSyncing = false; SyncMessage = ""; StateRevision++; }
        }

        /// <summary>
        /// Applies only to playlists without a server code. With no EPG URL and full Xtream
        /// credentials, the provider's xmltv.php address is sent. Each endpoint gets 85 s. The
        /// result must carry a non-empty customKey, either nested in "customTurbo" or at the top
        /// level, or null is returned.
        /// </summary>
        private async Task<Dictionary<string, object>?> CompileDirectNonServerCodeTurboAsync(PlaylistEntity pl)
        {
            if (pl == null || !string.IsNullOrEmpty(pl.serverCode)) return null;
            string ep = pl.epgUrl ?? "";
            if (string.IsNullOrEmpty(ep) && !string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username) && !string.IsNullOrEmpty(pl.password))
                ep = pl.serverUrl.TrimEnd('/') + "/xmltv.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
            string body = NewJson().Serialize(new Dictionary<string, object> { ["playlistName"] = pl.name ?? "LantaVan Line", ["serverCode"] = "", ["serverUrl"] = pl.serverUrl ?? "", ["username"] = pl.username ?? "", ["password"] = pl.password ?? "", ["m3uUrl"] = pl.m3uUrl ?? "", ["epgUrl"] = ep });
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var cts = new CancellationTokenSource(85000);
                    using var resp = await BulkHttp.PostAsync(apiBase + "/api/v2/turbo/direct-trim", new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (NewJson().DeserializeObject(raw) is Dictionary<string, object> d)
                    {
                        if (d.TryGetValue("customTurbo", out var ctObj) && ctObj is Dictionary<string, object> ctd && !string.IsNullOrEmpty(Str(ctd, "customKey"))) return ctd;
                        if (!string.IsNullOrEmpty(Str(d, "customKey"))) return d;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The order is the catalog URL, each endpoint's download path, the storage URL, the
        /// storage host path, and each endpoint's API path. "?v=updatedAt" changes whenever the
        /// catalog entry changes, which bypasses cached copies. For example, code "ab" with
        /// updatedAt 1700 gives "sc_ab_turbo.db.gz?v=1700". Duplicates are dropped
        /// case-insensitively, keeping the first.
        /// </summary>
        private List<string> BuildTurboDbUrls(string code)
        {
            string u = code.Trim().ToUpperInvariant(), l = u.ToLowerInvariant();
            ServerCodes.TryGetValue(u, out var entry);
            string sfx = entry?.updatedAt > 0 ? "?v=" + entry.updatedAt.ToString() : "";
            var urls = new List<string>();
            if (!string.IsNullOrEmpty(entry?.turboDbUrl)) urls.Add(entry.turboDbUrl);
            foreach (string b in CloudEndpoints()) urls.Add(b + "/download/turbo/sc_" + l + "_turbo.db.gz" + sfx);
            if (!string.IsNullOrEmpty(entry?.turboStorageDbUrl)) urls.Add(entry.turboStorageDbUrl);
            if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase)) urls.Add("https://" + Hosts.storageHost + "/catalogs/sc_" + l + "_turbo.db.gz" + sfx);
            foreach (string b in CloudEndpoints()) urls.Add(b + "/api/v2/turbo/db/" + Uri.EscapeDataString(u) + sfx);
            return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Same order and dedup as BuildTurboDbUrls, using builtAt as the version and the users
        /// path.
        /// </summary>
        private List<string> BuildUserCustomTurboDbUrls(string customKey, Dictionary<string, object> ctDict)
        {
            string u = customKey.Trim().ToUpperInvariant(), l = u.ToLowerInvariant();
            long builtAt = Long(ctDict, "builtAt");
            string sfx = builtAt > 0 ? "?v=" + builtAt.ToString() : "";
            var urls = new List<string>();
            string dbUrl = Str(ctDict, "dbUrl"); if (!string.IsNullOrEmpty(dbUrl)) urls.Add(dbUrl);
            foreach (string b in CloudEndpoints()) urls.Add(b + "/download/turbo/" + l + "_turbo.db.gz" + sfx);
            string stor = Str(ctDict, "storageDbUrl"); if (!string.IsNullOrEmpty(stor)) urls.Add(stor);
            if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase)) urls.Add("https://" + Hosts.storageHost + "/catalogs/users/" + l + "_turbo.db.gz" + sfx);
            foreach (string b in CloudEndpoints()) urls.Add(b + "/api/v2/turbo/user-db/" + Uri.EscapeDataString(u) + sfx);
            return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Only XTREAM playlists, or M3U playlists with a custom key, are checked. Unless forced, a
        /// build less than 6 hours (21600 s) old is trusted when there is no key, a CATS_ overlay
        /// exists, or the mounted DB matches the key. For example, a build 3 h old is skipped, and
        /// one 7 h old is re-checked.
        /// </summary>
        public async Task SyncUserCustomTurboProfileAsync(long playlistId, bool forceRefresh)
        {
            var pl = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (pl == null) return;
            bool directM3u = (pl.type == "M3U" && !string.IsNullOrEmpty(pl.customTurboKey));
            if (pl.type != "XTREAM" && !directM3u) return;
            long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!forceRefresh && pl.customTurboBuiltAt > 0 && (nowSec - pl.customTurboBuiltAt) < 21600)
            {
                string curKey = (pl.customTurboKey ?? "").Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(curKey) || (curKey.StartsWith("CATS_") && Sqlite.HasCustomCategoryOverlay(pl.id)) || (Sqlite.GetOpened(pl)?.Key.Equals(curKey, StringComparison.OrdinalIgnoreCase) == true)) return;
            }
            string body = NewJson().Serialize(new Dictionary<string, object> { ["syncKey"] = DeriveAccountProfileKey(pl), ["linkKey"] = DeriveLinkSyncKey(pl), ["username"] = pl.username ?? "", ["password"] = pl.password ?? "", ["playlistName"] = pl.name ?? "", ["playlistType"] = directM3u ? "m3u" : "xtream", ["serverCode"] = pl.serverCode ?? "", ["serverUrl"] = pl.serverUrl ?? "", ["m3uUrl"] = pl.m3uUrl ?? "", ["allowedPrefixes"] = pl.allowedPrefixes ?? "", ["knownCustomBuiltAt"] = pl.customTurboBuiltAt, ["knownCustomHash"] = pl.customTurboHash ?? "", ["forceRefresh"] = forceRefresh });
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    using var resp = await BulkHttp.PostAsync(apiBase + "/api/v2/users/turbo-profile/sync", new StringContent(body, Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (NewJson().DeserializeObject(raw) is not Dictionary<string, object> d) continue;
                    if (Str(d, "status") == "standard") { await ApplyServerCustomTurboDictAsync(pl.id, new Dictionary<string, object> { ["status"] = "standard", ["isCustomized"] = false, ["builtAt"] = Long(d, "builtAt") }); return; }
                    if (d.TryGetValue("customTurbo", out var ctObj) && ctObj is Dictionary<string, object> ctDict) await ApplyServerCustomTurboDictAsync(pl.id, ctDict);
                    return;
                }
                catch { }
            }
        }

        /// <summary>
        /// There are three outcomes. Not customized clears the key, the overlay and the old DB. A
        /// CATS_ key only installs a category overlay and needs at least one category. Any other
        /// key shows the categories as a provisional overlay while its DB downloads, then clears
        /// the overlay once the DB mounts. If that download fails, the provisional overlay stays
        /// and the playlist fields are unchanged. A builtAt of 0 or less becomes now.
        /// </summary>
        private async Task ApplyServerCustomTurboDictAsync(long playlistId, Dictionary<string, object>? ctDict)
        {
            var pl = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (pl == null || ctDict == null) return;
            bool isCust = ctDict.TryGetValue("isCustomized", out var custObj) && Convert.ToBoolean(custObj);
            long builtAt = Long(ctDict, "builtAt"); if (builtAt <= 0) builtAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!isCust)
            {
                string oldK = pl.customTurboKey; pl.customTurboKey = ""; pl.customTurboHash = ""; pl.customTurboBuiltAt = builtAt;
                Sqlite.ClearCustomCategoryOverlay(pl.id);
                if (!string.IsNullOrEmpty(oldK)) Sqlite.RemoveCustomDb(oldK);
                var cnt = Sqlite.GetTotalCounts(pl); pl.channelCount = cnt.live; pl.vodCount = cnt.vod; pl.seriesCount = cnt.series;
                SaveState(); return;
            }
            string customKey = Str(ctDict, "customKey").ToUpperInvariant(), hash = Str(ctDict, "hash");
            if (string.IsNullOrEmpty(customKey)) return;
            var customCategories = new List<MediaCategoryEntity>();
            if (ctDict.TryGetValue("categories", out var catObjs) && catObjs is object[] catArr)
            {
                int ordIdx = 0;
                foreach (var c in catArr.OfType<Dictionary<string, object>>())
                {
                    // Short or long field names are accepted. The kind defaults to LIVE, and the
                    // sort order defaults to the position among the accepted categories.
                    string cid = Str(c, "id", "categoryId"), cname = Str(c, "n", "name");
                    if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(cname))
                    {
                        string kind = Str(c, "k", "kind").ToUpperInvariant(); if (kind != "VOD" && kind != "SERIES") kind = "LIVE";
                        customCategories.Add(new MediaCategoryEntity { categoryId = cid, name = cname, kind = kind, prefix = Str(c, "p", "prefix"), sortOrder = Int(Str(c, "s", "sortOrder").Length > 0 ? Str(c, "s", "sortOrder") : ordIdx.ToString(CultureInfo.InvariantCulture)), isAdult = Int(Str(c, "a", "isAdult"), 0) != 0, itemCount = Int(Str(c, "c", "itemCount"), 0) });
                        ordIdx++;
                    }
                }
            }
            if (customKey.StartsWith("CATS_"))
            {
                if (customCategories.Count == 0) return;
                string oldK = pl.customTurboKey; Sqlite.SetCustomCategoryOverlay(pl.id, customCategories, true);
                pl.customTurboKey = customKey; pl.customTurboHash = hash; pl.customTurboBuiltAt = builtAt;
                if (!string.IsNullOrEmpty(oldK) && oldK.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldK);
                var cnt = Sqlite.GetTotalCounts(pl); pl.channelCount = cnt.live; pl.vodCount = cnt.vod; pl.seriesCount = cnt.series;
                SaveState(); return;
            }
            if (customCategories.Count > 0) { Sqlite.SetCustomCategoryOverlay(pl.id, customCategories, false); StateRevision++; }
            var dbUrls = BuildUserCustomTurboDbUrls(customKey, ctDict);
            if (await Sqlite.DownloadAndMountTurboDbAsync(customKey, dbUrls, null) != null)
            {
                Sqlite.ClearCustomCategoryOverlay(pl.id);
                string oldK = pl.customTurboKey; pl.customTurboKey = customKey; pl.customTurboHash = hash; pl.customTurboBuiltAt = builtAt;
                if (!string.IsNullOrEmpty(oldK) && !string.Equals(oldK, customKey, StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldK);
                var cnt = Sqlite.GetTotalCounts(pl); pl.channelCount = cnt.live; pl.vodCount = cnt.vod; pl.seriesCount = cnt.series;
                SaveState();
            }
        }

        /// <summary>
        /// Downloads four sections in parallel. The boot section is required; without it, null is
        /// returned and the caller falls back to the provider API. Lines are tab-separated with a
        /// leading record tag: C and L need 8 fields, V 11, S 10, E 5. Shorter rows are skipped.
        /// The stream URL is optional (field 10 for L, 13 for V).
        /// </summary>
        private async Task<OpenedCatalogDb?> TrySyncFastTsvToSqliteAsync(PlaylistEntity pl)
        {
            string code = pl.serverCode.Trim().ToUpperInvariant(); SyncMessage = "Turbo Fast Sync…"; StateRevision++;
            async Task<byte[]?> download(string sec)
            {
                foreach (string ep in CloudEndpoints()) { try { using var resp = await BulkHttp.GetAsync(ep + "/api/v2/turbo/fast/" + Uri.EscapeDataString(code) + "?section=" + sec); if (!resp.IsSuccessStatusCode) continue; return await resp.Content.ReadAsByteArrayAsync(); } catch { } }
                return null;
            }
            var tB = download("boot"); var tV = download("vod"); var tS = download("series"); var tE = download("epg");
            await Task.WhenAll(tB, tV, tS, tE);
            if (tB.Result == null || tB.Result.Length == 0) return null;
            var cats = new List<MediaCategoryEntity>(); var lives = new List<LiveChannelEntity>(); var vods = new List<VodMovieEntity>(); var srs = new List<SeriesEntity>(); var epgs = new List<EpgProgramEntity>();
            using (var r = OpenPayloadReader(tB.Result)) { string? ln; while ((ln = r.ReadLine()) != null) { var f = ln.Split('\t'); if (f.Length >= 8 && f[0] == "C") cats.Add(new MediaCategoryEntity { kind = f[1], categoryId = f[2], name = f[3], prefix = f[4], sortOrder = Int(f[5], 0), isAdult = Int(f[6], 0) != 0, itemCount = Int(f[7], 0) }); else if (f.Length >= 8 && f[0] == "L") lives.Add(new LiveChannelEntity { streamId = f[1], num = Int(f[2], lives.Count + 1), name = f[3], logoUrl = f[4], categoryId = f[5], epgChannelId = f[6], catchupDays = Int(f[7], 0), streamUrl = f.Length >= 10 ? f[9] : "" }); } }
            if (tV.Result != null) { using var r = OpenPayloadReader(tV.Result); string? ln; while ((ln = r.ReadLine()) != null) { if (ln.StartsWith("V\t")) { var f = ln.Split('\t'); if (f.Length >= 11) vods.Add(new VodMovieEntity { streamId = f[1], name = f[2], cleanTitle = f[3], year = f[4], posterUrl = f[5], categoryId = f[6], rating = Double(f[7]), addedAt = LongStr(f[8]), containerExtension = f[9], tmdbId = Int(f[10], 0), streamUrl = f.Length >= 13 ? f[12] : "" }); } } }
            if (tS.Result != null) { using var r = OpenPayloadReader(tS.Result); string? ln; while ((ln = r.ReadLine()) != null) { if (ln.StartsWith("S\t")) { var f = ln.Split('\t'); if (f.Length >= 10) srs.Add(new SeriesEntity { seriesId = f[1], name = f[2], cleanTitle = f[3], year = f[4], posterUrl = f[5], categoryId = f[6], rating = Double(f[7]), lastModified = LongStr(f[8]), tmdbId = Int(f[9], 0), genres = f.Length >= 11 ? f[10] : "" }); } } }
            if (tE.Result != null) { using var r = OpenPayloadReader(tE.Result); string? ln; while ((ln = r.ReadLine()) != null) { if (ln.StartsWith("E\t")) { var f = ln.Split('\t'); if (f.Length >= 5) epgs.Add(new EpgProgramEntity { channelEpgId = f[1], startEpochSec = LongStr(f[2]), endEpochSec = LongStr(f[3]), title = f[4], description = f.Length >= 6 ? f[5] : "" }); } } }
            return Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, lives, vods, srs, epgs);
        }

        /// <summary>
        /// Gzip is detected by the 1F 8B magic bytes, so the same reader handles compressed and
        /// plain UTF-8 payloads. Disposing the reader also disposes the streams under it.
        /// </summary>
        internal static StreamReader OpenPayloadReader(byte[] b)
        {
            var ms = new MemoryStream(b);
            Stream s = ms;
            if (b.Length >= 2 && b[0] == 0x1f && b[1] == 0x8b) s = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            return new StreamReader(s, Encoding.UTF8);
        }

        /// <summary>
        /// Background refresh of the account status. An empty status becomes "Active", an exp_date
        /// of 0 or less means no expiry, and maxConnections is at least 1. Any failure is ignored.
        /// </summary>
        private async Task RefreshXtreamAccountInfoAsync(PlaylistEntity pl)
        {
            if (string.IsNullOrEmpty(pl.serverUrl) || string.IsNullOrEmpty(pl.username)) return;
            try
            {
                string url = pl.serverUrl.TrimEnd('/') + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
                string raw = await ApiHttp.GetStringAsync(url);
                if (NewJson().DeserializeObject(raw) is Dictionary<string, object> d && d.TryGetValue("user_info", out var uiObj) && uiObj is Dictionary<string, object> ui)
                {
                    pl.status = Str(ui, "status"); if (string.IsNullOrEmpty(pl.status)) pl.status = "Active";
                    long exp = Long(ui, "exp_date"); pl.expDateEpochSec = exp > 0 ? exp : (long?)null;
                    pl.activeConnections = Int(Str(ui, "active_cons"), 0); pl.maxConnections = Math.Max(1, Int(Str(ui, "max_connections"), 1));
                    SaveState();
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes six provider calls in parallel. A failed call counts as "[]", so partial data
        /// still builds a catalog, and an exception is thrown only when no call succeeded. Category
        /// order follows the provider. Item counts are keyed by kind and category id. No EPG rows
        /// are written.
        /// </summary>
        private async Task SyncDirectXtreamToSqliteAsync(PlaylistEntity pl)
        {
            string bs = NormalizeProviderUrl(pl.serverUrl).TrimEnd('/');
            string api = bs + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
            bool reached = false;
            async Task<string> load(string sfx)
            {
                try
                {
                    string body = await ApiHttp.GetStringAsync(api + sfx);
                    reached = true;
                    return body;
                }
                catch
                {
                    return "[]";
                }
            }

            var tLC = load("&action=get_live_categories");
            var tVC = load("&action=get_vod_categories");
            var tSC = load("&action=get_series_categories");
            var tL = load("&action=get_live_streams");
            var tV = load("&action=get_vod_streams");
            var tS = load("&action=get_series");
            await Task.WhenAll(tLC, tVC, tSC, tL, tV, tS);
            if (!reached) throw new InvalidOperationException("Provider did not answer: " + bs);
            var js = NewJson();
            var cats = new List<MediaCategoryEntity>();
            var lives = new List<LiveChannelEntity>();
            var vods = new List<VodMovieEntity>();
            var srs = new List<SeriesEntity>();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            void addCategories(string raw, string kind)
            {
                if (js.DeserializeObject(raw) is object[] a)
                {
                    int order = 0;
                    foreach (var row in a.OfType<Dictionary<string, object>>())
                    {
                        string cid = Str(row, "category_id");
                        string cn = Str(row, "category_name");
                        if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(cn))
                            cats.Add(new MediaCategoryEntity { kind = kind, categoryId = cid, name = cn, sortOrder = order++, isAdult = WinSqliteTurboManager.IsAdultText(cn) });
                    }
                }
            }

            addCategories(tLC.Result, "LIVE");
            addCategories(tVC.Result, "VOD");
            addCategories(tSC.Result, "SERIES");
            if (js.DeserializeObject(tL.Result) is object[] lArr)
            {
                foreach (var o in lArr.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id");
                    string nm = Str(o, "name");
                    string cat = Str(o, "category_id");
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(nm))
                    {
                        counts["LIVE|" + cat] = (counts.TryGetValue("LIVE|" + cat, out int c) ? c : 0) + 1;
                        lives.Add(new LiveChannelEntity
                        {
                            streamId = sid,
                            num = Int(Str(o, "num"), lives.Count + 1),
                            name = nm,
                            logoUrl = Str(o, "stream_icon"),
                            categoryId = cat,
                            epgChannelId = Str(o, "epg_channel_id"),
                            catchupDays = Str(o, "tv_archive_duration") == "" ? 0 : Int(Str(o, "tv_archive_duration")),
                            streamUrl = ""
                        });
                    }
                }
            }

            if (js.DeserializeObject(tV.Result) is object[] vArr)
            {
                foreach (var o in vArr.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id");
                    string nm = Str(o, "name");
                    string cat = Str(o, "category_id");
                    string ext = Str(o, "container_extension");
                    // "mp4" is the default extension when the provider gives none.
                    if (ext.Length == 0) ext = "mp4";
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(nm))
                    {
                        counts["VOD|" + cat] = (counts.TryGetValue("VOD|" + cat, out int c) ? c : 0) + 1;
                        var (cName, cYear) = CleanTitleAndYear(nm);
                        vods.Add(new VodMovieEntity
                        {
                            streamId = sid,
                            name = nm,
                            cleanTitle = cName,
                            year = cYear,
                            posterUrl = Str(o, "stream_icon"),
                            categoryId = cat,
                            containerExtension = ext,
                            tmdbId = Str(o, "tmdb").Length == 0 ? 0 : Int(Str(o, "tmdb")),
                            rating = Str(o, "rating").Length == 0 ? 0.0 : Double(Str(o, "rating")),
                            addedAt = LongStr(Str(o, "added")),
                            streamUrl = ""
                        });
                    }
                }
            }

            if (js.DeserializeObject(tS.Result) is object[] sArr)
            {
                foreach (var o in sArr.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "series_id");
                    string nm = Str(o, "name");
                    string cat = Str(o, "category_id");
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(nm))
                    {
                        counts["SERIES|" + cat] = (counts.TryGetValue("SERIES|" + cat, out int c) ? c : 0) + 1;
                        var (cName, cYear) = CleanTitleAndYear(nm);
                        srs.Add(new SeriesEntity
                        {
                            seriesId = sid,
                            name = nm,
                            cleanTitle = cName,
                            year = cYear,
                            posterUrl = Str(o, "cover"),
                            categoryId = cat,
                            tmdbId = Str(o, "tmdb").Length == 0 ? 0 : Int(Str(o, "tmdb")),
                            rating = Str(o, "rating").Length == 0 ? 0.0 : Double(Str(o, "rating")),
                            genres = Str(o, "genre"),
                            lastModified = LongStr(Str(o, "last_modified"))
                        });
                    }
                }
            }

            foreach (var c in cats)
                if (counts.TryGetValue(c.kind + "|" + c.categoryId, out int cnt)) c.itemCount = cnt;
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, lives, vods, srs, new List<EpgProgramEntity>());
        }

        /// <summary>
        /// An #EXTINF line sets the current attributes, and the next non-comment line is the URL. A
        /// URL containing /movie/ or ending in .mp4 or .mkv counts as VOD, else live. Categories
        /// come from group-title, default "General", in first-seen order per kind. Stream ids are
        /// 1-based positions per kind, so reordering the source changes the ids that favorites
        /// refer to.
        /// </summary>
        private async Task SyncM3uToSqliteAsync(PlaylistEntity pl)
        {
            string raw = await ApiHttp.GetStringAsync(pl.m3uUrl);
            var cats = new List<MediaCategoryEntity>();
            var orderedCatKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lives = new List<LiveChannelEntity>();
            var vods = new List<VodMovieEntity>();
            var srs = new List<SeriesEntity>();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string curGroup = "General", curLogo = "", curEpg = "", curName = "";
            using (var reader = new StringReader(raw ?? ""))
            {
                string l0;
                while ((l0 = reader.ReadLine()) != null)
                {
                    string l = l0.Trim();
                    if (l.Length == 0) continue;
                    if (l.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                    {
                        curGroup = Regex.Match(l, @"group-title=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value;
                        if (string.IsNullOrEmpty(curGroup)) curGroup = "General";
                        curLogo = Regex.Match(l, @"tvg-logo=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value;
                        curEpg = Regex.Match(l, @"tvg-id=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value;
                        // Quoted attribute values are skipped, so a comma inside quotes does not
                        // end the header. For example, `#EXTINF:-1 group-title="A, B",News` gives
                        // "News". The name is "Stream" when no separating comma is found.
                        var head = Regex.Match(l, @"^#EXTINF(?:[^,""]|""[^""]*"")*,", RegexOptions.IgnoreCase);
                        curName = head.Success ? l.Substring(head.Length).Trim() : "Stream";
                    }
                    else if (!l.StartsWith("#"))
                    {
                        string lc = l.ToLowerInvariant();
                        if (lc.Contains("/movie/") || lc.EndsWith(".mp4") || lc.EndsWith(".mkv"))
                        {
                            if (orderedCatKeys.Add("VOD|" + curGroup)) cats.Add(new MediaCategoryEntity { kind = "VOD", categoryId = curGroup, name = curGroup, sortOrder = cats.Count });
                            counts["VOD|" + curGroup] = (counts.TryGetValue("VOD|" + curGroup, out int c) ? c : 0) + 1;
                            var (cleanName, cleanYear) = CleanTitleAndYear(curName);
                            vods.Add(new VodMovieEntity { streamId = (vods.Count + 1).ToString(), name = curName, cleanTitle = cleanName, year = cleanYear, posterUrl = curLogo, categoryId = curGroup, streamUrl = l });
                        }
                        else
                        {
                            if (orderedCatKeys.Add("LIVE|" + curGroup)) cats.Add(new MediaCategoryEntity { kind = "LIVE", categoryId = curGroup, name = curGroup, sortOrder = cats.Count });
                            counts["LIVE|" + curGroup] = (counts.TryGetValue("LIVE|" + curGroup, out int c) ? c : 0) + 1;
                            lives.Add(new LiveChannelEntity { streamId = (lives.Count + 1).ToString(), num = lives.Count + 1, name = curName, logoUrl = curLogo, categoryId = curGroup, epgChannelId = curEpg, streamUrl = l });
                        }
                        // Only the name is reset after each URL. Group, logo and tvg-id carry over
                        // to a following URL that has no #EXTINF of its own.
                        curName = "";
                    }
                }
            }
            foreach (var c in cats) if (counts.TryGetValue(c.kind + "|" + c.categoryId, out int cnt)) c.itemCount = cnt;
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, lives, vods, srs, new List<EpgProgramEntity>());
        }

        /// <summary>
        /// Reuses the existing demo playlist, with fixed id 999999, or adds it. Its catalog is
        /// rebuilt on every call.
        /// </summary>
        public PlaylistEntity? ActivateDemoPlaylist()
        {
            var demo = State.playlists.FirstOrDefault(p => p.type == "DEMO");
            if (demo == null)
            {
                demo = new PlaylistEntity { id = 999999, name = "LantaVan 4K Showcase Demo", type = "DEMO", status = "Active" };
                State.playlists.Add(demo);
            }
            BuildDemoSqlite(demo);
            var ct = Sqlite.GetTotalCounts(demo); demo.channelCount = ct.live; demo.vodCount = ct.vod; demo.seriesCount = ct.series;
            State.activePlaylistId = demo.id; SaveState(); return demo;
        }

        private void BuildDemoSqlite(PlaylistEntity demo)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var cats = new List<MediaCategoryEntity> { new MediaCategoryEntity { kind = "LIVE", categoryId = "live_4k", name = "Live 4K & News", itemCount = 3 }, new MediaCategoryEntity { kind = "VOD", categoryId = "vod_imax", name = "Sci-Fi & Cinema 4K", itemCount = 3 }, new MediaCategoryEntity { kind = "SERIES", categoryId = "ser_prestige", name = "Featured Series", itemCount = 2 } };
            var lives = new List<LiveChannelEntity> { new LiveChannelEntity { streamId = "d1", num = 1, name = "Big Buck Bunny 1080p Live", categoryId = "live_4k", epgChannelId = "epg1", streamUrl = "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" }, new LiveChannelEntity { streamId = "d2", num = 2, name = "Tears of Steel Sci-Fi TV", categoryId = "live_4k", epgChannelId = "epg2", streamUrl = "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" }, new LiveChannelEntity { streamId = "d3", num = 3, name = "Apple Bipbop Multiaudio HLS", categoryId = "live_4k", epgChannelId = "epg3", streamUrl = "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8" } };
            var vods = new List<VodMovieEntity> { new VodMovieEntity { streamId = "m1", name = "Tears of Steel (2012) [AR]", cleanTitle = "Tears of Steel", year = "2012", categoryId = "vod_imax", rating = 8.4, containerExtension = "m3u8", streamUrl = "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" }, new VodMovieEntity { streamId = "m2", name = "Sintel Open Cinema (2010)", cleanTitle = "Sintel", year = "2010", categoryId = "vod_imax", rating = 8.1, containerExtension = "m3u8", streamUrl = "https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" }, new VodMovieEntity { streamId = "m3", name = "Big Buck Bunny (2008)", cleanTitle = "Big Buck Bunny", year = "2008", categoryId = "vod_imax", rating = 7.9, containerExtension = "m3u8", streamUrl = "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" } };
            var srs = new List<SeriesEntity> { new SeriesEntity { seriesId = "s1", name = "Cosmos Sci-Fi Anthology", cleanTitle = "Cosmos Anthology", year = "2024", categoryId = "ser_prestige", rating = 8.8, genres = "Sci-Fi, Adventure" }, new SeriesEntity { seriesId = "s2", name = "Open Blender Chronicles", cleanTitle = "Blender Chronicles", year = "2023", categoryId = "ser_prestige", rating = 8.5, genres = "Animation, Action" } };
            var epgs = new List<EpgProgramEntity>();
            // Each channel gets three slots relative to now: from 15 min ago to +30 min, +30 to
            // +60 min, and +60 to +90 min.
            foreach (var lv in lives) { epgs.Add(new EpgProgramEntity { channelEpgId = lv.epgChannelId, startEpochSec = now - 900, endEpochSec = now + 1800, title = lv.name + " — Live Now", description = "4K Adaptive Broadcast" }); epgs.Add(new EpgProgramEntity { channelEpgId = lv.epgChannelId, startEpochSec = now + 1800, endEpochSec = now + 3600, title = "Next: Cinema Behind The Scenes", description = "Upcoming Special" }); epgs.Add(new EpgProgramEntity { channelEpgId = lv.epgChannelId, startEpochSec = now + 3600, endEpochSec = now + 5400, title = "Later: Global Premiere Night", description = "Late Evening Feature" }); }
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(demo), cats, lives, vods, srs, epgs);
        }

        /// <summary>
        /// A sync runs only when no catalog is open for the target.
        /// </summary>
        public async Task SwitchPlaylistAsync(long id)
        {
            var t = State.playlists.FirstOrDefault(x => x.id == id); if (t == null) return;
            State.activePlaylistId = t.id; foreach (var x in State.playlists) x.isActive = (x.id == t.id); SaveState();
            if (Sqlite.GetOpened(t) == null) await SyncPlaylistAsync(t.id);
        }

        /// <summary>
        /// Only the list entry goes. The active id falls back to the first remaining playlist, or 0
        /// when none is left.
        /// </summary>
        public void DeletePlaylist(long id)
        {
            State.playlists.RemoveAll(x => x.id == id);
            if (State.activePlaylistId == id) State.activePlaylistId = State.playlists.FirstOrDefault()?.id ?? 0;
            SaveState();
        }

        // ==============================================================
        // TMDB MEDIA ENRICHMENT
        // ==============================================================
        public async Task<VodMovieEntity> EnrichMovieDetailAsync(PlaylistEntity pl, VodMovieEntity movie)
        {
            if (pl == null || movie == null) return movie;
            // Locked and adult titles get their artwork cleared and are never looked up.
            if (movie.isLocked || movie.isAdult) { movie.posterUrl = ""; movie.backdropUrl = ""; movie.clearLogoUrl = ""; return movie; }
            var ov = GetOverlay(pl.id);
            if (ov.enrichedMovies.TryGetValue(movie.streamId, out var enriched) && enriched.tmdbEnriched) { MergeMovieEnrichment(movie, enriched); return movie; }
            foreach (string apiBase in CloudEndpoints())
            {
                try
                {
                    string url = $"{apiBase}/api/v2/tmdb/enrich?media_type=movie&title={Uri.EscapeDataString(movie.cleanTitle)}&year={Uri.EscapeDataString(movie.year ?? "")}&tmdb_id={movie.tmdbId ?? 0}";
                    string r = await ApiHttp.GetStringAsync(url);
                    if (NewJson().DeserializeObject(r) is Dictionary<string, object> d && Int(Str(d, "tmdbId", "id"), 0) > 0)
                    {
                        // The movie object itself is cached in the overlay, and the first endpoint
                        // answering with a positive id wins.
                        ApplyTmdbDictToMovie(movie, d); lock (_saveLock) ov.enrichedMovies[movie.streamId] = movie; SaveState(); break;
                    }
                }
                catch { }
            }
            return movie;
        }

        public async Task<(SeriesEntity series, List<SeasonInfoDto> seasons, Dictionary<int, List<EpisodeItemDto>> epMap)> FetchSeriesDetailAsync(PlaylistEntity pl, SeriesEntity series)
        {
            var seasons = new List<SeasonInfoDto>(); var epMap = new Dictionary<int, List<EpisodeItemDto>>();
            if (pl == null || series == null) return (series, seasons, epMap);
            var ov = GetOverlay(pl.id);
            bool lockedSeries = series.isLocked || series.isAdult;
            if (lockedSeries) { series.posterUrl = ""; series.backdropUrl = ""; series.clearLogoUrl = ""; }
            else
            {
                // Unlike movies, the cache is checked for presence only, not for the tmdbEnriched
                // flag.
                if (!ov.enrichedSeries.TryGetValue(series.seriesId, out _))
                {
                    foreach (string apiBase in CloudEndpoints())
                    {
                        try
                        {
                            string url = $"{apiBase}/api/v2/tmdb/enrich?media_type=tv&title={Uri.EscapeDataString(series.cleanTitle)}&year={Uri.EscapeDataString(series.year ?? "")}&tmdb_id={series.tmdbId ?? 0}";
                            string r = await ApiHttp.GetStringAsync(url);
                            if (NewJson().DeserializeObject(r) is Dictionary<string, object> d && Int(Str(d, "tmdbId", "id"), 0) > 0) { ApplyTmdbDictToSeries(series, d); lock (_saveLock) ov.enrichedSeries[series.seriesId] = series; SaveState(); break; }
                        }
                        catch { }
                    }
                }
                else MergeSeriesEnrichment(series, ov.enrichedSeries[series.seriesId]);
            }

            if (pl.type == "DEMO")
            {
                seasons.Add(new SeasonInfoDto { seasonNumber = 1, name = "Season 1", episodeCount = 3 });
                epMap[1] = new List<EpisodeItemDto> { new EpisodeItemDto { id = "ep1", seriesId = series.seriesId, seasonNumber = 1, episodeNumber = 1, title = "Episode 1 — Awakening", durationSecs = 1800, containerExtension = "m3u8", streamUrl = "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" }, new EpisodeItemDto { id = "ep2", seriesId = series.seriesId, seasonNumber = 1, episodeNumber = 2, title = "Episode 2 — Horizon", durationSecs = 1920, containerExtension = "m3u8", streamUrl = "https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" }, new EpisodeItemDto { id = "ep3", seriesId = series.seriesId, seasonNumber = 1, episodeNumber = 3, title = "Episode 3 — Finale", durationSecs = 2100, containerExtension = "m3u8", streamUrl = "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" } };
                return (series, seasons, epMap);
            }

            if (!string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username))
            {
                try
                {
                    string cleanBase = pl.serverUrl.TrimEnd('/');
                    string encU = Uri.EscapeDataString(pl.username), encP = Uri.EscapeDataString(pl.password);
                    string apiUrl = $"{cleanBase}/player_api.php?username={encU}&password={encP}&action=get_series_info&series_id={Uri.EscapeDataString(series.seriesId)}";
                    string raw = await ApiHttp.GetStringAsync(apiUrl);
                    if (NewJson().DeserializeObject(raw) is Dictionary<string, object> d && d.TryGetValue("episodes", out var eObj))
                    {
                        // Three episode shapes are accepted. A map of season to array is used as
                        // is. An array of arrays takes the season as index+1. A flat array is
                        // grouped by each episode's "season", default 1.
                        var groups = new List<KeyValuePair<string, object[]>>();
                        if (eObj is Dictionary<string, object> map) { foreach (var kv in map) if (kv.Value is object[] a) groups.Add(new KeyValuePair<string, object[]>(kv.Key, a)); }
                        else if (eObj is object[] arr)
                        {
                            if (arr.Length > 0 && arr.All(o => o is object[])) { for (int i = 0; i < arr.Length; i++) groups.Add(new KeyValuePair<string, object[]>((i + 1).ToString(CultureInfo.InvariantCulture), (object[])arr[i])); }
                            else { foreach (var g in arr.OfType<Dictionary<string, object>>().GroupBy(e => Int(Str(e, "season"), 1))) groups.Add(new KeyValuePair<string, object[]>(g.Key.ToString(CultureInfo.InvariantCulture), g.Cast<object>().ToArray())); }
                        }
                        if (groups.Count > 0)
                        {
                            foreach (var kv in groups)
                            {
                                int sNum = Int(kv.Key, 1); var eArr = kv.Value; var list = epMap.TryGetValue(sNum, out var exist) ? exist : new List<EpisodeItemDto>();
                                foreach (var e in eArr.OfType<Dictionary<string, object>>())
                                {
                                    string eid = Str(e, "id"); if (string.IsNullOrEmpty(eid)) continue;
                                    string ext = Str(e, "container_extension"); if (string.IsNullOrEmpty(ext)) ext = "mp4";
                                    var info = e.TryGetValue("info", out var infoObj) ? infoObj as Dictionary<string, object> : null;
                                    var w = ov.episodeWatches.FirstOrDefault(x => x.episodeId == eid);
                                    // The episode number and default title fall back to
                                    // position+1. Watch progress comes from the overlay. The
                                    // stream URL is built from the provider base and credentials.
                                    list.Add(new EpisodeItemDto { id = eid, seriesId = series.seriesId, seasonNumber = Int(Str(e, "season"), sNum), episodeNumber = Int(Str(e, "episode_num"), list.Count + 1), title = string.IsNullOrEmpty(Str(e, "title")) ? $"Episode {list.Count + 1}" : Str(e, "title"), overview = Str(info, "plot", "overview"), stillUrl = lockedSeries ? "" : Str(info, "movie_image"), durationSecs = Int(Str(info, "duration_secs"), 0), rating = Double(Str(info, "rating")), containerExtension = ext, streamUrl = $"{cleanBase}/series/{encU}/{encP}/{eid}.{ext}", watchProgressMs = w?.watchProgressMs ?? 0L, watchDurationMs = w?.watchDurationMs ?? 0L });
                                }
                                list = list.OrderBy(e => e.episodeNumber).ToList();
                                if (list.Count > 0) { epMap[sNum] = list; seasons.RemoveAll(s => s.seasonNumber == sNum); seasons.Add(new SeasonInfoDto { seasonNumber = sNum, name = $"Season {sNum}", episodeCount = list.Count }); }
                            }
                        }
                    }
                }
                catch (Exception ex) { Console.Error.WriteLine("[LantaVan] get_series_info failed: " + ex.Message); }
            }
            // Seasons are returned ascending. On a fetch error they hold whatever was built before
            // the failure.
            seasons = seasons.OrderBy(s => s.seasonNumber).ToList();
            return (series, seasons, epMap);
        }

        // ==============================================================
        // FOR YOU RECOMMENDATION ALGORITHM ENGINE
        // ==============================================================
        public (List<VodMovieEntity> forYouMovies, string reason, List<SeriesEntity> forYouSeries, string seriesReason) ComputeForYou(PlaylistEntity pl)
        {
            if (pl == null) return (new List<VodMovieEntity>(), "", new List<SeriesEntity>(), "");
            var ov = GetOverlay(pl.id);

            // The subtitle preference falls back to the app language, then to "AR" if it is still
            // AUTO.
            string subPref = (State.settings.defaultSubtitleLanguage ?? "auto").ToUpperInvariant();
            if (subPref == "AUTO" || subPref == "OFF") subPref = (State.settings.appLanguage ?? "en").ToUpperInvariant();
            if (subPref == "AUTO") subPref = "AR";

            var rawMovies = Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 320);
            var rawSeries = Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 320);

            // Up to 5 genres from enriched movies that were watched or favorited. Genres of 2
            // characters or fewer are dropped.
            var watchedGenres = ov.enrichedMovies.Values
                .Where(m => ov.movieWatches.ContainsKey(m.streamId) || ov.favMovies.Contains(m.streamId))
                .SelectMany(m => (m.genres ?? "").Split(new[] { ',', '/' }))
                .Select(g => g.Trim().ToLowerInvariant())
                .Where(g => g.Length > 2)
                .Distinct()
                .Take(5)
                .ToList();

            // The score starts from the rating. It gains 4.5 for an Arabic marker when the
            // preference is AR, or 3.5 for another language word match, plus 3.8 for each watched
            // genre found. For example, rating 7.0 with AR, "4k" in the name and one genre match
            // gives 7.0 + 4.5 + 3.8 = 15.3.
            double ScoreItem(string name, string cat, string genres, double rating)
            {
                double score = rating;
                string s = (name + " " + cat + " " + genres).ToLowerInvariant();
                if (subPref == "AR")
                {
                    if (Regex.IsMatch(s, @"\bar\b") || s.Contains("مترجم") || s.Contains("عرب") || s.Contains("netflix") || s.Contains("4k"))
                        score += 4.5;
                }
                else if (Regex.IsMatch(s, @"\b" + Regex.Escape(subPref.ToLowerInvariant()) + @"\b"))
                {
                    score += 3.5;
                }

                foreach (var g in watchedGenres)
                {
                    if (s.Contains(g)) score += 3.8;
                }
                return score;
            }

            var forYouMovies = rawMovies
                .Where(m => !m.isLocked)
                .OrderByDescending(m => ScoreItem(m.name, m.categoryName, m.genres, m.rating))
                .Take(24)
                .ToList();

            var forYouSeries = rawSeries
                .Where(s => !s.isLocked)
                .OrderByDescending(s => ScoreItem(s.name, s.categoryName, s.genres, s.rating))
                .Take(24)
                .ToList();

            string gTag = watchedGenres.Count > 0 ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(watchedGenres[0]) + " • " : "";
            string reason = $"Matched: {gTag}{(subPref == "AR" ? "Arabic Subtitles" : subPref + " Subtitles")}";

            return (forYouMovies, reason, forYouSeries, reason);
        }

        private static void ApplyTmdbDictToMovie(VodMovieEntity m, Dictionary<string, object> d)
        {
            m.tmdbId = Int(Str(d, "tmdbId", "id"), 0);
            string poster = Str(d, "posterUrl"); if (!string.IsNullOrEmpty(poster)) m.posterUrl = poster;
            m.backdropUrl = Str(d, "backdropUrl");
            m.clearLogoUrl = Str(d, "logoUrl", "clearLogoUrl");
            double rating = Double(Str(d, "rating")); if (rating > 0) m.rating = rating;
            m.plot = Str(d, "plot", "overview");
            m.tagline = Str(d, "tagline");
            m.genres = Str(d, "genres");
            m.director = Str(d, "director");
            // A "durationSecs" value is taken as seconds. Otherwise "runtime" is taken as minutes,
            // so a runtime of 120 gives 7200.
            m.durationSecs = Int(Str(d, "durationSecs", "runtime"), 0) * (Str(d, "durationSecs").Length > 0 ? 1 : 60);
            m.trailerKey = Str(d, "trailerKey");
            m.cast = ParseCast(d);
            m.tmdbEnriched = true;
        }

        private static void MergeMovieEnrichment(VodMovieEntity dest, VodMovieEntity src)
        {
            if (!string.IsNullOrEmpty(src.posterUrl)) dest.posterUrl = src.posterUrl;
            dest.backdropUrl = src.backdropUrl;
            dest.clearLogoUrl = src.clearLogoUrl;
            if (src.rating > 0) dest.rating = src.rating;
            dest.plot = src.plot;
            dest.tagline = src.tagline;
            dest.genres = src.genres;
            dest.director = src.director;
            dest.durationSecs = src.durationSecs;
            dest.trailerKey = src.trailerKey;
            dest.cast = src.cast;
            dest.tmdbEnriched = true;
        }

        private static void ApplyTmdbDictToSeries(SeriesEntity s, Dictionary<string, object> d)
        {
            s.tmdbId = Int(Str(d, "tmdbId", "id"), 0);
            string poster = Str(d, "posterUrl"); if (!string.IsNullOrEmpty(poster)) s.posterUrl = poster;
            s.backdropUrl = Str(d, "backdropUrl");
            s.clearLogoUrl = Str(d, "logoUrl", "clearLogoUrl");
            double rating = Double(Str(d, "rating")); if (rating > 0) s.rating = rating;
            s.plot = Str(d, "plot", "overview");
            s.tagline = Str(d, "tagline");
            // Unlike movies, the series genres are replaced only when the lookup returns some.
            string genres = Str(d, "genres"); if (!string.IsNullOrEmpty(genres)) s.genres = genres;
            s.director = Str(d, "director");
            s.trailerKey = Str(d, "trailerKey");
            s.cast = ParseCast(d);
            s.tmdbEnriched = true;
        }

        private static void MergeSeriesEnrichment(SeriesEntity dest, SeriesEntity src)
        {
            if (!string.IsNullOrEmpty(src.posterUrl)) dest.posterUrl = src.posterUrl;
            dest.backdropUrl = src.backdropUrl;
            dest.clearLogoUrl = src.clearLogoUrl;
            if (src.rating > 0) dest.rating = src.rating;
            dest.plot = src.plot;
            dest.tagline = src.tagline;
            if (!string.IsNullOrEmpty(src.genres)) dest.genres = src.genres;
            dest.director = src.director;
            dest.trailerKey = src.trailerKey;
            dest.cast = src.cast;
            dest.tmdbEnriched = true;
        }

        private static List<CastMemberDto> ParseCast(Dictionary<string, object>? d)
        {
            var cast = new List<CastMemberDto>();
            if (d != null && d.TryGetValue("cast", out var castObj) && castObj is object[] castArr)
            {
                // At most the first 12 cast members are kept.
                foreach (var c in castArr.OfType<Dictionary<string, object>>().Take(12))
                    cast.Add(new CastMemberDto { name = Str(c, "name"), character = Str(c, "character"), profileUrl = Str(c, "profileUrl", "profile_path") });
            }
            return cast;
        }

        /// <summary>
        /// Results are cached per playlist, stream, name and category, case-insensitively. Names
        /// shorter than 2 characters return empty without a lookup. A cached empty result is
        /// returned until it expires. Cached rows are trimmed to programmes that ended less than 2
        /// hours ago, and a refetch happens when none remain.
        /// </summary>
        public async Task<List<EpgProgramEntity>> ResolveCloudChannelEpgAsync(PlaylistEntity pl, string streamId, string channelName, string categoryName, string epgChannelId)
        {
            var lists = new List<EpgProgramEntity>();
            if (pl == null || string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase)) return lists;
            string name = (channelName ?? "").Trim();
            if (name.Length < 2) return lists;
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long now = ms / 1000;
            string key = $"{pl.id}|{streamId ?? ""}|{name.ToLowerInvariant()}|{(categoryName ?? "").Trim().ToLowerInvariant()}";
            if (_cloudEpgCache.TryGetValue(key, out var cached) && ms < cached.exp)
            {
                if (cached.rows.Count == 0) return lists;
                var trim = cached.rows.Where(p => p.endEpochSec > now - 7200).ToList();
                if (trim.Count > 0) return trim;
            }
            // The whole cache is dropped once it passes 2048 entries, rather than evicting single
            // entries.
            if (_cloudEpgCache.Count > 2048) _cloudEpgCache.Clear();
            var js = NewJson();
            string payload = js.Serialize(new Dictionary<string, object>
            {
                ["channelName"] = name.Length > 180 ? name.Substring(0, 180) : name,
                ["categoryName"] = (categoryName ?? "").Trim(),
                ["epgId"] = (epgChannelId ?? "").Trim(),
                ["pastHours"] = 2,
                ["futureHours"] = 24
            });
            // The rows are tagged with the given EPG id, or "xtream_" plus the stream id when
            // there is none.
            string api = !string.IsNullOrWhiteSpace(epgChannelId) ? epgChannelId.Trim() : ("xtream_" + streamId);
            bool gotResponse = false;
            foreach (string b in CloudEndpoints())
            {
                try
                {
                    using var cts = new CancellationTokenSource(3500);
                    using var resp = await ApiHttp.PostAsync(b + "/api/v2/epg/resolve-channel", new StringContent(payload, Encoding.UTF8, "application/json"), cts.Token);
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (js.DeserializeObject(raw) is not Dictionary<string, object> top) continue;
                    gotResponse = true;
                    bool matched = top.TryGetValue("matched", out var mObj) && mObj is bool vb && vb;
                    lists = new List<EpgProgramEntity>();
                    if (matched && top.TryGetValue("programs", out var progs) && progs is object[] arr)
                    {
                        long idSeq = 1;
                        foreach (var o in arr.OfType<Dictionary<string, object>>())
                        {
                            long t0 = Long(o, "start"), t1 = Long(o, "end");
                            string title = Str(o, "title"), desc = Str(o, "desc");
                            // Programmes with a start of 0 or less, an end not after the start, or
                            // no title are dropped.
                            if (t0 <= 0 || t1 <= t0 || string.IsNullOrEmpty(title)) continue;
                            lists.Add(new EpgProgramEntity { id = idSeq++, playlistId = pl.id, channelEpgId = api, title = title, description = desc, startEpochSec = t0, endEpochSec = t1 });
                        }
                    }
                    // A match is cached for 6 h (21,600,000 ms) and an answered no-match for 4 h.
                    long ttl = lists.Count > 0 ? 6L * 3600 * 1000 : 4L * 3600 * 1000;
                    _cloudEpgCache[key] = (ms + ttl, lists);
                    return lists;
                }
                catch { }
            }
            // When no endpoint answered at all, the empty result is cached for only 15 min, so the
            // lookup is retried soon.
            if (!gotResponse) _cloudEpgCache[key] = (ms + 15L * 60 * 1000, lists);
            return lists;
        }

        // --- Generic Helpers & String/Regex Utility Parsers ---
        public static string Str(Dictionary<string, object>? d, params string[] keys)
        {
            if (d == null) return "";
            foreach (string k in keys)
                if (d.TryGetValue(k, out object? v) && v != null) return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
            return "";
        }
        /// <summary>
        /// All numeric helpers parse with NumberStyles.Any and the invariant culture. Unparseable
        /// or empty text gives 0, or the given default for Int. Text with a nonzero fraction, such
        /// as "1.5", does not parse as an integer and so gives 0.
        /// </summary>
        public static long Long(Dictionary<string, object>? d, params string[] keys) => LongStr(Str(d, keys));
        public static long LongStr(string? s) => long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var l) ? l : 0L;
        public static int Int(string? s, int def = 0) => int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : def;
        public static double Double(string? s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var dd) ? dd : 0d;

        // ==============================================================
        // SMART TITLE & YEAR CLEANER REGEX PARSER
        // ==============================================================
        public static (string cleanTitle, string year) CleanTitleAndYear(string? raw)
        {
            string r = (raw ?? "").Trim();
            var ym = Regex.Match(r, @"\b(19\d\d|20\d\d)\b");
            string year = ym.Success ? ym.Groups[1].Value : "";
            string ctitle = Regex.Replace(r, @"^(\[[^\]]+\]|\([^\)]+\)|[A-Za-z]{2,4}\s*[\|:\-])\s*", "");
            ctitle = Regex.Replace(ctitle, @"\(\s*(19\d\d|20\d\d)\s*\)", "");
            ctitle = Regex.Replace(ctitle, @"\b(4K|UHD|FHD|HD|HEVC|1080p|720p|WEB-DL|BLURAY|MULTI)\b", "", RegexOptions.IgnoreCase).Trim();
            return (string.IsNullOrEmpty(ctitle) ? r : ctitle, year);
        }

        public static string NormalizeProviderUrl(string? raw, bool defaultPort80 = true)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string t = raw.Trim().Trim('"', '\'');
            if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) t = "http://" + t.TrimStart('/');
            try { var u = new Uri(t); if (defaultPort80 && u.Scheme == "http" && u.IsDefaultPort && !raw.Contains(":80")) return ("http://" + u.Host + ":80" + (u.PathAndQuery == "/" ? "" : u.PathAndQuery)).TrimEnd('/'); } catch { }
            return t.TrimEnd('/');
        }

        /// <summary>
        /// Gives lowercase hex, 64 characters. Null is hashed as empty input.
        /// </summary>
        public static string Sha256Hex(string? input) { using var s = SHA256.Create(); byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(input ?? "")); var sb = new StringBuilder(h.Length * 2); foreach (byte b in h) sb.Append(b.ToString("x2")); return sb.ToString(); }
    }
}

/*
 * Runs the jobs that reach the cloud and the IPTV provider end to end. Each test gets fresh Stubs,
 * which serve both, and a TestApp pointed at the stub cloud. A test usually pairs a line through
 * the stubs with Pair, then drives the local API and checks the resulting lists, details, URLs and
 * files. Background work such as account info, profile pushes, pairing commands, downloads and
 * heartbeats is awaited with Until, which waits for a condition under a description. Some tests
 * first change stub behaviour by posting to /stub routes, or start a second TestApp on the same
 * cloud to act as another device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;
using static RendaTia.Tests.TestApp;

namespace RendaTia.Tests
{
    /// <summary>The jobs that need the cloud and the IPTV provider, against the stubs in stubs/.</summary>
    public class CloudAndProviderTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so CloudUrl is ready for the
        /// TestApp.
        /// </summary>
        private readonly Stubs _stubs = new Stubs();
        private readonly TestApp _app;

        public CloudAndProviderTests() { _app = new TestApp(_stubs.CloudUrl); }

        public void Dispose()
        {
            // Disposed in reverse order of creation: the app before the stubs it was pointed at.
            _app.Dispose();
            _stubs.Dispose();
        }

        /// <summary>
        /// Uses the app's own derivation, so profiles in the stub cloud can be looked up by the key
        /// the app pushes under.
        /// </summary>
        private string AccountKey(string user, string pass) =>
            CloudAndIptvManager.DeriveAccountProfileKey(new PlaylistEntity { type = "XTREAM", serverUrl = _stubs.ProviderUrl, username = user, password = pass });

        [Fact]
        public void PairedXtreamLineIsTrimmedByTheCloudAndFillsTheLists()
        {
            // With trimming left on, pairing an Xtream line yields a CUST_ turbo key, and the
            // lists are filled.
            var active = _app.Pair(_stubs, _stubs.Line());
            Assert.StartsWith("CUST_", (string)active["customTurboKey"]);
            Assert.Contains("101", Field(_app.Get("/api/live")["channels"], "streamId"));
            Assert.Equal(new[] { "1001", "1002" }, Field(_app.Get("/api/movies?catId=10&q=harbor")["movies"], "streamId"));
            Assert.Contains("2001", Field(_app.Get("/api/series")["series"], "seriesId"));

            // Account details arrive after pairing, so the test waits for Active before reading
            // them.
            Until(() => (string)Obj(_app.Get("/api/state")["activePlaylist"])["status"] == "Active", "account info");
            active = Obj(_app.Get("/api/state")["activePlaylist"]);
            Assert.Equal(2, active["maxConnections"]);
            // The expiry is checked to lie 29 to 31 days ahead, which leaves a day of margin on
            // either side.
            Assert.InRange(Convert.ToInt64(active["expDateEpochSec"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 29 * 86400, 31 * 86400);
        }

        [Fact]
        public void WithTrimmingOffTheLineSyncsStraightFromTheProvider()
        {
            // With trimming off, the line gets an empty custom key and is synced from the provider
            // directly.
            _stubs.Post("/stub/trim", new { enabled = false });
            var active = _app.Pair(_stubs, _stubs.Line());
            Assert.Equal("", active["customTurboKey"]);
            var news = Arr(_app.Get("/api/live?catId=1")["channels"]).Select(Obj).First();
            // URLs are built from the provider base and the plain credentials demo and demo123,
            // which need no escaping.
            Assert.Equal(_stubs.ProviderUrl + "/live/demo/demo123/101.ts", news["streamUrl"]);
            Assert.True((bool)news["hasCatchup"]);
            var movie = Arr(_app.Get("/api/movies?catId=10")["movies"]).Select(Obj).First();
            Assert.Equal(_stubs.ProviderUrl + "/movie/demo/demo123/1001.mp4", movie["streamUrl"]);
            Assert.Equal(7, active["vodCount"]);

            // A provider that does not answer fails the sync and leaves the catalog as it was.
            _app.Core.ActivePlaylist.serverUrl = "http://127.0.0.1:9";
            // Posted with the plain client so the 500 status can be read. No playlistId is given,
            // and the URL was changed directly on the active line object.
            var sync = _app.Http.PostAsync(_app.Server.BaseUrl + "/api/playlist/action", new StringContent("{\"action\":\"sync\"}")).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, sync.StatusCode);
            Assert.Contains("101", Field(_app.Get("/api/live")["channels"], "streamId"));
        }

        [Fact]
        public void M3uLineSyncsFromThePlaylistText()
        {
            _stubs.Post("/stub/trim", new { enabled = false });
            // The M3U line is paired from a get.php URL of type m3u_plus. The entries' names keep
            // their group prefixes, such as "UK: " and "EN| ".
            _app.Pair(_stubs, new Dictionary<string, object> { ["type"] = "m3u", ["name"] = "M3U line", ["m3uUrl"] = _stubs.ProviderUrl + "/get.php?username=demo&password=demo123&type=m3u_plus" });
            var live = Arr(_app.Get("/api/live")["channels"]).Select(Obj).ToList();
            Assert.Equal("UK: News 24 HD", live[0]["name"]);
            Assert.Equal(_stubs.ProviderUrl + "/live/demo/demo123/101.ts", live[0]["streamUrl"]);
            Assert.Contains("EN| Midnight Express Run (1998)", Field(_app.Get("/api/movies")["movies"], "name"));
        }

        [Fact]
        public void ServerCodeLinesMountTheirCatalogOrFallBackToFastSections()
        {
            // A server code line needs no server URL. Its catalog is mounted under sc_ plus the
            // lowercased code.
            _app.Pair(_stubs, new Dictionary<string, object> { ["name"] = "Code line", ["serverCode"] = "DEMO1", ["username"] = "demo", ["password"] = "demo123" });
            Assert.Equal("sc_demo1", _app.Core.Sqlite.GetOpened(_app.Core.ActivePlaylist).Key);
            // The platforms come back in the order netflix, then bein.
            Assert.Equal(new[] { "netflix", "bein" }, Field(_app.Get("/api/media-platforms")["platforms"], "platformId"));

            // A server code typed into the server URL field is taken as the code.
            _app.Pair(_stubs, new Dictionary<string, object> { ["name"] = "Code as URL", ["serverUrl"] = "DEMO1", ["username"] = "demo", ["password"] = "demo123" });
            Assert.Equal("sc_demo1", _app.Core.Sqlite.GetOpened(_app.Core.ActivePlaylist).Key);

            // FAST1 is still keyed sc_fast1, and both the live and movie lists come back filled.
            _app.Pair(_stubs, new Dictionary<string, object> { ["name"] = "Fast line", ["serverCode"] = "FAST1", ["username"] = "fast", ["password"] = "fast123" });
            Assert.Equal("sc_fast1", _app.Core.Sqlite.GetOpened(_app.Core.ActivePlaylist).Key);
            Assert.Contains("101", Field(_app.Get("/api/live")["channels"], "streamId"));
            Assert.NotEmpty(Arr(_app.Get("/api/movies")["movies"]));
        }

        [Fact]
        public void LinkKeyRestoresAProfileFromAnotherDeviceAndChangesArePushedBack()
        {
            _app.Pair(_stubs, _stubs.Line());
            // The cloud key for a link code is LINK- followed by the code with its dashes removed,
            // e.g. 1234-5678 gives LINK-12345678.
            string linkCode = (string)_app.Get("/api/state")["activeLinkCode"], linkKey = "/api/v2/sync/pull/LINK-" + linkCode.Replace("-", "");
            // The test waits for the pushed profile before changing anything, so the later check
            // sees a change and not the first push.
            Until(() => _stubs.Get(linkKey).StatusCode == HttpStatusCode.OK, "profile pushed after the sync");
            _app.Post("/api/control", new { op = "fav", targetType = "MOVIE", targetId = "1004" });
            // A favourite change is pushed too, so the pulled profile must come to contain 1004.
            Until(() => _stubs.Get(linkKey).Content.ReadAsStringAsync().Result.Contains("1004"), "control pushed");

            using (var other = new TestApp(_stubs.CloudUrl))
            {
                // A two-digit key is rejected as invalid. A well-formed key without a backup is
                // reported with that key in the message.
                Assert.Equal("Invalid Link Key.", other.Post("/api/link-key", new { key = "12" })["message"]);
                Assert.Equal("No cloud backup found for key 1111-2222", other.Post("/api/link-key", new { key = "1111-2222" })["message"]);
                var linked = other.Post("/api/link-key", new { key = linkCode });
                Assert.Equal("Device linked & playlist restored!", linked["message"]);
                // The restored profile brings the favourites with it, as the FAVORITES category
                // shows.
                Assert.Equal(new[] { "1004" }, Field(other.Get("/api/movies?catId=FAVORITES")["movies"], "streamId"));

                // A PIN change on the linked device is pushed under the account key derived from
                // the Xtream user and password, not under the link key.
                other.Post("/api/pin", new { oldPin = "0000", newPin = "4321" });
                Until(() => _stubs.Get("/api/v2/sync/pull/" + AccountKey("demo", "demo123")).Content.ReadAsStringAsync().Result.Contains("4321"), "settings pushed");
            }
        }

        [Fact]
        public void PlaylistsSwitchSyncDeleteAndObeyPairingCommands()
        {
            // Pair returns the new line, and its id is kept for the switch, sync and delete steps.
            long first = Convert.ToInt64(_app.Pair(_stubs, _stubs.Line(name: "First"))["id"]);
            var second = _app.Pair(_stubs, _stubs.Line("fast", "fast123", "Second"));
            long secondId = Convert.ToInt64(second["id"]);

            _app.Post("/api/playlist/action", new { action = "switch", playlistId = first });
            Assert.Equal(first, Convert.ToInt64(Obj(_app.Get("/api/state")["activePlaylist"])["id"]));
            long syncedBefore = _app.Core.ActivePlaylist.lastSyncedAt;
            // The pause is longer than a second, so a lastSyncedAt counted even in whole seconds
            // must grow if the sync ran.
            Thread.Sleep(1100);
            _app.Post("/api/playlist/action", new { action = "sync", playlistId = first });
            Assert.True(_app.Core.ActivePlaylist.lastSyncedAt > syncedBefore);

            // Commands are addressed by the pairing code and sent through the stub cloud. The app
            // picks them up in the background, hence Until.
            string code = (string)Obj(_app.Get("/api/state")["pairing"])["code"];
            _stubs.Post("/pair/command?code=" + code, new { action = "activate", playlistId = secondId });
            Until(() => _app.Core.State.activePlaylistId == secondId, "activate command");
            _stubs.Post("/pair/command?code=" + code, new { action = "delete", playlistId = first });
            // Deleting the inactive first line leaves one playlist.
            Until(() => _app.Core.State.playlists.Count == 1, "delete command");

            // Deleting the last line through the local API empties the list.
            _app.Post("/api/playlist/action", new { action = "delete", playlistId = secondId });
            Assert.Empty(Arr(_app.Get("/api/state")["playlists"]));
        }

        [Fact]
        public void DetailsComeFromTheCloudAndTheProvider()
        {
            _app.Pair(_stubs, _stubs.Line());
            var detail = _app.Get("/api/movie-detail?streamId=1001");
            var movie = Obj(detail["movie"]);
            // The detail is marked TMDB-enriched and carries a director.
            Assert.True((bool)movie["tmdbEnriched"]);
            Assert.Equal("Ana Ruiz", movie["director"]);
            // Variants are found in the provider's catalog too: 1002 beside 1001.
            Assert.Contains("1002", Field(detail["variants"], "streamId"));

            var series = _app.Get("/api/series-detail?seriesId=2001");
            Assert.Equal(new[] { "1", "2" }, Field(series["seasons"], "seasonNumber"));
            // Episodes are grouped under the season number as a string key.
            var episodes = Arr(Obj(series["episodesBySeason"])["2"]).Select(Obj).ToList();
            Assert.Equal(new[] { "30021", "30022" }, episodes.Select(e => (string)e["id"]));
            // Episode URLs follow the pattern server/series/user/password/id.ext.
            Assert.Equal(_stubs.ProviderUrl + "/series/demo/demo123/30021.mp4", episodes[0]["streamUrl"]);

            // The guide is asked for by stream id together with the channel and category names,
            // percent-escaped: "AR: beIN Sports 2" and "AR| beIN Sports".
            var guide = Arr(_app.Get("/api/channel-epg?streamId=302&name=AR%3A%20beIN%20Sports%202&catName=AR%7C%20beIN%20Sports")["programs"]);
            Assert.NotEmpty(guide);
        }

        [Fact]
        public void CatchupAndDownloadsLandOnDiskAndServeRanges()
        {
            _app.Pair(_stubs, _stubs.Line());
            // Start is the top of the hour two hours back: whole hours since the epoch minus two,
            // times 3600. The window is 1800 seconds.
            long start = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 - 2) * 3600;
            string catchup = (string)_app.Get($"/api/catchup-url?streamId=101&startSec={start}&endSec={start + 1800}")["url"];
            // The returned catch-up URL is fetched from the stub itself to show that it resolves.
            Assert.Equal(HttpStatusCode.OK, _stubs.Get(catchup).StatusCode);

            var provided = _stubs.Get(_stubs.ProviderUrl + "/movie/demo/demo123/1004.mp4").Content.ReadAsByteArrayAsync().Result;
            var started = _app.Post("/api/download", new { targetType = "MOVIE", targetId = "1004" });
            // The file name is the clean title with the source's mp4 extension, under Movies in
            // the returned directory.
            string root = (string)started["directory"], file = Path.Combine(root, "Movies", "Midnight Express Run.mp4");
            // The download runs in the background and is done when its size matches the provider's
            // bytes.
            Until(() => File.Exists(file) && new FileInfo(file).Length == provided.Length, "movie download");

            string season = Path.Combine(root, "Series", "Harbor Lights");
            // For a season the message carries the number of episodes started, two for season 2.
            Assert.Equal(2, Convert.ToInt32(_app.Post("/api/download", new { targetType = "SERIES", targetId = "2001", seasonNumber = 2 })["message"]));
            Until(() => Directory.Exists(season) && Directory.GetFiles(season).Length == 2, "episode downloads");
            // The season folder is removed again once both episode files exist.
            Directory.Delete(season, true);

            var listed = Arr(_app.Get("/api/my-downloads")["files"]).Select(Obj).Single(f => (string)f["title"] == "Midnight Express Run");
            // The listed streamUrl is relative to the local server.
            var req = new HttpRequestMessage(HttpMethod.Get, _app.Server.BaseUrl + (string)listed["streamUrl"]);
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, 199);
            var part = _app.Http.SendAsync(req).Result;
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            // Range 100-199 is inclusive, so 100 bytes from offset 100 come back with 206.
            Assert.Equal(provided.Skip(100).Take(100), part.Content.ReadAsByteArrayAsync().Result);

            // The download is deleted by the relative path it was listed with.
            Assert.True((bool)_app.Post("/api/delete-download", new { relPath = (string)listed["rel"] })["ok"]);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void StreamProxyPassesRangesAndSlotsAbortOldStreams()
        {
            string movie = _stubs.ProviderUrl + "/movie/demo/demo123/1001.mp4";
            // The Range header goes through the proxy, and the answer is 206 with a Content-Range
            // for bytes 10 to 19.
            var req = new HttpRequestMessage(HttpMethod.Get, _app.Server.BaseUrl + "/proxy/stream?url=" + Uri.EscapeDataString(movie));
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(10, 19);
            var part = _app.Http.SendAsync(req).Result;
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.StartsWith("bytes 10-19/", part.Content.Headers.ContentRange.ToString());
            Assert.Equal(_stubs.Get(movie).Content.ReadAsByteArrayAsync().Result.Skip(10).Take(10), part.Content.ReadAsByteArrayAsync().Result);

            // Every live request here uses the slot named tile.
            string Live(string id) => _app.Server.BaseUrl + "/proxy/stream?slot=tile&url=" + Uri.EscapeDataString(_stubs.ProviderUrl + "/live/demo/demo123/" + id + ".ts");
            var first = _app.Http.GetStreamAsync(Live("101")).Result;
            // Reading from the first stream shows it is flowing before the second one opens.
            Assert.True(first.Read(new byte[1000], 0, 1000) > 0);
            var second = _app.Http.GetStreamAsync(Live("201")).Result;
            // A second stream in the same slot ends the first within 10 seconds, while the second
            // keeps flowing for at least a second.
            Assert.True(EndsWithin(first, 10));
            Assert.False(EndsWithin(second, 1));
            // Aborting the slot ends the stream left in it.
            _app.Get("/api/player/abort?slot=tile");
            Assert.True(EndsWithin(second, 10));
        }

        /// <summary>
        /// True when the stream reaches its end, or a read fails, before the given seconds pass.
        /// False if data keeps coming or a read is still pending at the deadline.
        /// </summary>
        private static bool EndsWithin(Stream s, int seconds)
        {
            var buf = new byte[65536];
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                var read = s.ReadAsync(buf, 0, buf.Length);
                // Each read waits only for the time left. A zero-byte result is end of stream, and
                // an exception from the read counts as ended too.
                try { if (!read.Wait(end - DateTime.UtcNow)) return false; if (read.Result == 0) return true; }
                catch (AggregateException) { return true; }
            }
            return false;
        }

        [Fact]
        public void HlsProxyPointsEveryUriBackAtTheProxy()
        {
            string playlist = _stubs.ProviderUrl + "/movie/demo/demo123/1102.m3u8";
            // Fetches a provider playlist through the HLS proxy and keeps only its URI lines,
            // dropping tags and blank lines.
            string body = _app.Http.GetStringAsync(_app.Server.BaseUrl + "/proxy/hls?url=" + Uri.EscapeDataString(playlist)).Result;
            var uris = body.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            // The segment URI is resolved against the playlist URL and escaped into a
            // /proxy/stream link with the ua parameter TiviMates.
            Assert.Equal("/proxy/stream?url=" + Uri.EscapeDataString(_stubs.ProviderUrl + "/movie/demo/demo123/1102/0.ts") + "&ua=TiviMates", uris[0]);
            // The rewritten link works: the first segment comes back through the proxy in full,
            // 18800 bytes.
            Assert.Equal(18800, _app.Http.GetByteArrayAsync(_app.Server.BaseUrl + uris[0]).Result.Length);
        }

        [Fact]
        public void UpdateCheckTopTenAndContinueWatchingComeFromTheCloud()
        {
            // The update check needs no paired line and reports a newer version than the app's.
            var update = _app.Get("/api/update-check");
            Assert.False((bool)update["upToDate"]);
            Assert.Equal("2.3.3", update["latestVersion"]);

            _app.Pair(_stubs, _stubs.Line());
            var top = _app.Get("/api/imdb-top10");
            // Movies and series are compared in order, so the ranking is part of what is checked.
            Assert.Equal(new[] { "1004", "1101", "1002" }, Field(top["movies"], "streamId"));
            Assert.Equal(new[] { "2001", "2002" }, Field(top["series"], "seriesId"));

            string key = AccountKey("demo", "demo123");
            // The profile must exist in the cloud before another device's progress is pushed into
            // it.
            Until(() => _stubs.Get("/api/v2/sync/pull/" + key).StatusCode == HttpStatusCode.OK, "profile pushed");
            _app.Post("/api/watch-progress", new { kind = "MOVIE", streamId = "1004", progressMs = 9000, durationMs = 90000 });
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Pushed straight to the cloud as if from another device. 1003 is stamped five seconds
            // ahead. 1004 gets an entry from a minute ago with less progress than the local one.
            _stubs.Post("/api/v2/sync/push", new { syncKey = key, data = new { movieWatchProgress = new object[]
            {
                new { streamId = "1003", progressMs = 5000, durationMs = 60000, lastWatchedAt = now + 5000 },
                new { streamId = "1004", progressMs = 1000, durationMs = 90000, lastWatchedAt = now - 60000 }
            } } });
            // The home request comes first, and the CONTINUE list is then checked until 1003
            // appears.
            _app.Get("/api/home");
            Until(() => Field(_app.Get("/api/movies?catId=CONTINUE")["movies"], "streamId").Contains("1003"), "continue watching merge");
            // The local entry for 1004 is newer than the cloud one, so its 9000 ms stays.
            Assert.Equal(9000, _app.Core.GetOverlay(_app.Core.ActivePlaylist.id).movieWatches["1004"].progressMs);
        }

        [Fact]
        public void HeartbeatDeletesOrOverridesTheLine()
        {
            // Heartbeat answers are set per account key before any app starts. The fast account is
            // to be deleted; the demo account is to be overridden with the fast credentials and a
            // new name.
            _stubs.Post("/stub/heartbeat", new { syncKey = AccountKey("fast", "fast123"), status = "deleted" });
            _stubs.Post("/stub/heartbeat", new { syncKey = AccountKey("demo", "demo123"), status = "override",
                @override = new { type = "xtream", name = "Overridden", serverUrl = _stubs.ProviderUrl, username = "fast", password = "fast123" } });
            // A line whose first sync fails at start still gets its heartbeat.
            var broken = new PlaylistEntity { id = 5, name = "Broken M3U", type = "M3U", m3uUrl = "http://127.0.0.1:9/list.m3u" };
            // The broken M3U line has no user or password, so its key is derived from the entity
            // itself.
            _stubs.Post("/stub/heartbeat", new { syncKey = CloudAndIptvManager.DeriveAccountProfileKey(broken), status = "deleted" });
            // A fresh data directory holds a saved profile whose only line is the broken one,
            // active by id 5. The second TestApp below starts from it.
            string brokenDir = Path.Combine(Path.GetTempPath(), "rendatia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(brokenDir, "LantaVan"));
            File.WriteAllText(Path.Combine(brokenDir, "LantaVan", "profile_v2.json"), Json.Serialize(new { playlists = new[] { broken }, activePlaylistId = 5 }));
            _app.Pair(_stubs, _stubs.Line());
            using (var other = new TestApp(_stubs.CloudUrl))
            using (var restarted = new TestApp(_stubs.CloudUrl, brokenDir))
            {
                // Pairing the fast account on another app gives it a line for the heartbeat to
                // remove.
                other.Pair(_stubs, _stubs.Line("fast", "fast123", "Doomed"));
                // Heartbeat results arrive in the background, so these waits get the longer limit
                // of 70.
                Until(() => other.Core.State.playlists.Count == 0, "heartbeat deleted", 70);
                Until(() => _app.Core.ActivePlaylist.name == "Overridden" && _app.Core.ActivePlaylist.username == "fast", "heartbeat override", 70);
                Until(() => restarted.Core.State.playlists.Count == 0, "heartbeat after a failed start-up sync", 70);
            }
        }
    }
}

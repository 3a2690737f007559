/*
 * Exercises the catalog rules through a TestApp's local HTTP API over one provider-style line with
 * live, movie and series categories, channels, movies and guide programmes. The constructor builds
 * that fixture and registers it with AddPlaylist. xUnit makes a fresh instance for each test and
 * calls Dispose afterwards, so changes one test makes to the line or its controls never reach
 * another test. Most tests read JSON through Get or Post and compare one field of the returned
 * items using Field, Arr and Obj. One test instead builds a catalog file directly and serves it
 * from a small TCP server to check the ranged download's fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static RendaTia.Tests.TestApp;

namespace RendaTia.Tests
{
    /// <summary>The catalog rules the jobs rest on, over a line built like a provider's.</summary>
    public class CatalogRuleTests : IDisposable
    {
        private readonly TestApp _app = new TestApp();
        private readonly PlaylistEntity _pl;
        /// <summary>
        /// Unix seconds at construction. The guide programmes below are placed relative to this
        /// value, so one is airing and one has ended whenever a test runs.
        /// </summary>
        private readonly long _now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public CatalogRuleTests()
        {
            // The credentials hold a space, a slash and a question mark so the URL tests can check
            // escaping: "a b" becomes a%20b and "p/w?" becomes p%2Fw%3F. streamFormat "ts" sets
            // the default channel extension.
            _pl = new PlaylistEntity { id = 42, name = "Line", type = "XTREAM", serverUrl = "http://127.0.0.1:9", username = "a b", password = "p/w?", streamFormat = "ts" };
            // c1 and v1 are the only categories whose names start with the AR prefix that the
            // prefix test allows. c3 is the category the adult test expects to be locked.
            var cats = new List<MediaCategoryEntity>
            {
                new MediaCategoryEntity { kind = "LIVE", categoryId = "c1", name = "AR: News", itemCount = 2 },
                new MediaCategoryEntity { kind = "LIVE", categoryId = "c2", name = "EN: Sports", itemCount = 2 },
                new MediaCategoryEntity { kind = "LIVE", categoryId = "c3", name = "Night XXX", itemCount = 1 },
                new MediaCategoryEntity { kind = "VOD", categoryId = "v1", name = "AR: Netflix Movies", itemCount = 2 },
                new MediaCategoryEntity { kind = "VOD", categoryId = "v2", name = "EN: Films", itemCount = 1 },
                new MediaCategoryEntity { kind = "SERIES", categoryId = "s1", name = "EN: Series", itemCount = 0 }
            };
            // l5 alone carries its own relative URL template with {U} and {P} placeholders. l1 and
            // l3 have guide ids, and l1 is the only channel with catch-up days.
            var live = new List<LiveChannelEntity>
            {
                new LiveChannelEntity { streamId = "l1", num = 1, name = "AR News HD", categoryId = "c1", epgChannelId = "ar.news", catchupDays = 3 },
                new LiveChannelEntity { streamId = "l5", num = 2, name = "AR Relay", categoryId = "c1", streamUrl = "hls/{U}/{P}/l5.m3u8" },
                new LiveChannelEntity { streamId = "l2", num = 3, name = "Real Madrid Barcelona PPV", categoryId = "c2" },
                new LiveChannelEntity { streamId = "l3", num = 4, name = "Sports Arena", categoryId = "c2", epgChannelId = "arena" },
                new LiveChannelEntity { streamId = "l4", num = 5, name = "Late Show", categoryId = "c3" },
                new LiveChannelEntity { streamId = "l6", num = 6, name = "PSG - Lyon", categoryId = "c2" }
            };
            // m1 and m2 share cleanTitle and year, which makes them variants of one title. Only m1
            // names a container extension, mkv.
            var movies = new List<VodMovieEntity>
            {
                new VodMovieEntity { streamId = "m1", name = "AR: Dune (2021)", cleanTitle = "Dune", year = "2021", categoryId = "v1", rating = 8.0, containerExtension = "mkv" },
                new VodMovieEntity { streamId = "m2", name = "AR: Dune 4K (2021)", cleanTitle = "Dune", year = "2021", categoryId = "v1", rating = 7.5 },
                new VodMovieEntity { streamId = "m3", name = "EN: Heat (1995)", cleanTitle = "Heat", year = "1995", categoryId = "v2", rating = 8.3 }
            };
            // The arena programme runs from 600 seconds before now to 3000 seconds after, so it is
            // airing. The ar.news programme ran from two hours ago to one hour ago, so that
            // channel has nothing current.
            var epg = new List<EpgProgramEntity>
            {
                new EpgProgramEntity { channelEpgId = "arena", startEpochSec = _now - 600, endEpochSec = _now + 3000, title = "Real Madrid v Barcelona" },
                new EpgProgramEntity { channelEpgId = "ar.news", startEpochSec = _now - 7200, endEpochSec = _now - 3600, title = "Morning News" }
            };
            // Every request below is answered from this line's catalog.
            _app.AddPlaylist(_pl, cats, live, movies, new List<SeriesEntity>(), epg);
        }

        public void Dispose() => _app.Dispose();

        [Fact]
        public void AllowedPrefixesLimitCategoriesListsAndCounts()
        {
            // Set on the object already registered, the prefix applies to the next requests
            // without adding the line again. "ar" matches names beginning "AR:", so letter case is
            // ignored.
            _pl.allowedPrefixes = "ar";
            Assert.Equal(new[] { "c1" }, Field(_app.Get("/api/live")["categories"], "categoryId"));
            // Only the c1 channels pass. Asking for c2 directly by id returns nothing rather than
            // getting past the filter.
            Assert.Equal(new[] { "l1", "l5" }, Field(_app.Get("/api/live")["channels"], "streamId"));
            Assert.Empty(Arr(_app.Get("/api/live?catId=c2")["channels"]));
            Assert.Equal(new[] { "m1", "m2" }, Field(_app.Get("/api/movies")["movies"], "streamId"));
            // The totals follow the same filter: two live channels, two movies, no series.
            var counts = _app.Core.Sqlite.GetTotalCounts(_pl);
            Assert.Equal((2, 2, 0), (counts.live, counts.vod, counts.series));
        }

        [Fact]
        public void AdultChannelsAreLockedAndFilteredButOwnLocksAreNotAdult()
        {
            // l4 sits only in c3. It is kept out of the unfiltered channel list but returned when
            // c3 is asked for by id, marked adult and locked, with its logo blanked.
            Assert.DoesNotContain("l4", Field(_app.Get("/api/live")["channels"], "streamId"));
            var adult = Obj(Arr(_app.Get("/api/live?catId=c3")["channels"]).Single());
            Assert.True((bool)adult["isAdult"] && (bool)adult["isLocked"]);
            Assert.Equal("", adult["logoUrl"]);
            Assert.Contains("c3", Arr(_app.Get("/api/live")["categories"]).Select(Obj).Where(c => (bool)c["isLocked"]).Select(c => (string)c["categoryId"]));

            // The user's own lock on l1 must not make it adult. After favouriting l1 and the adult
            // l4, only l1 appears among home's live channels.
            _app.Post("/api/control", new { op = "lock", targetType = "LIVE_CHANNEL", targetId = "l1" });
            _app.Post("/api/control", new { op = "fav", targetType = "LIVE_CHANNEL", targetId = "l1" });
            _app.Post("/api/control", new { op = "fav", targetType = "LIVE_CHANNEL", targetId = "l4" });
            Assert.Equal(new[] { "l1" }, Field(_app.Get("/api/home")["liveChannels"], "streamId"));
            // A locked channel is still left out of search, even though its name matches "news".
            Assert.DoesNotContain("l1", Field(_app.Get("/api/search?q=news")["live"], "streamId"));
        }

        [Fact]
        public void HiddenCategoriesAndChannelsLeaveTheLists()
        {
            // Hiding works on both levels: c2 leaves the category list, and l5 leaves c1's channel
            // list.
            _app.Post("/api/control", new { op = "hide", targetType = "LIVE_CATEGORY", targetId = "c2" });
            _app.Post("/api/control", new { op = "hide", targetType = "LIVE_CHANNEL", targetId = "l5" });
            Assert.DoesNotContain("c2", Field(_app.Get("/api/live")["categories"], "categoryId"));
            Assert.Equal(new[] { "l1" }, Field(_app.Get("/api/live?catId=c1")["channels"], "streamId"));
            // A second control for the same category, in other letter case, keeps the list loading.
            _app.Post("/api/control", new { op = "pin", targetType = "live_category", targetId = "c2" });
            // c2 stays hidden after the pin, and the locked adult c3 is still listed.
            Assert.Equal(new[] { "c1", "c3" }, Field(_app.Get("/api/live")["categories"], "categoryId"));
        }

        [Fact]
        public void StreamAndCatchupUrlsEscapeTheCredentials()
        {
            // l1 uses the line's default ts format and gets an m3u8 fallback. l5's own template is
            // filled with the escaped credentials and has no fallback.
            var chans = Arr(_app.Get("/api/live?catId=c1")["channels"]).Select(Obj).ToList();
            Assert.Equal("http://127.0.0.1:9/live/a%20b/p%2Fw%3F/l1.ts", chans[0]["streamUrl"]);
            Assert.Equal("http://127.0.0.1:9/live/a%20b/p%2Fw%3F/l1.m3u8", chans[0]["fallbackHlsUrl"]);
            Assert.Equal("http://127.0.0.1:9/hls/a%20b/p%2Fw%3F/l5.m3u8", chans[1]["streamUrl"]);
            Assert.Equal("", chans[1]["fallbackHlsUrl"]);
            // Movies take their own containerExtension, here mkv.
            Assert.Equal("http://127.0.0.1:9/movie/a%20b/p%2Fw%3F/m1.mkv", Obj(Arr(_app.Get("/api/movies?catId=v1")["movies"])[0])["streamUrl"]);

            long start = 1767225600; // 2026-01-01 00:00 UTC
            // The one-hour window becomes a duration of 3600 / 60 = 60 minutes in the timeshift
            // path. The start follows, written as year-month-day:hour-minute, then the stream id
            // with the ts extension.
            var url = _app.Get($"/api/catchup-url?streamId=l1&startSec={start}&endSec={start + 3600}")["url"];
            Assert.Equal("http://127.0.0.1:9/timeshift/a%20b/p%2Fw%3F/60/2026-01-01:00-00/l1.ts", url);
        }

        [Fact]
        public void GuideFallsBackToCloudOnlyWithoutACurrentProgramme()
        {
            // No ar.news programme is airing now, and the answer is the single ended local
            // programme.
            var programs = Arr(_app.Get("/api/channel-epg?streamId=l1&epgId=ar.news")["programs"]);
            Assert.Equal("Morning News", Obj(programs.Single())["title"]);
        }

        [Fact]
        public void GuideOfALocallyBuiltCustomCatalogComesFromItsOwnProgrammes()
        {
            // A line identified by server code SC9 and a CUST_ turbo key. Its catalog file is
            // built first under sc_sc9, with no programmes at all.
            var coded = new PlaylistEntity { id = 43, name = "Coded", type = "XTREAM", serverCode = "SC9", customTurboKey = "CUST_SC9" };
            var cats = new List<MediaCategoryEntity> { new MediaCategoryEntity { kind = "LIVE", categoryId = "c1", name = "News", itemCount = 1 } };
            var live = new List<LiveChannelEntity> { new LiveChannelEntity { streamId = "l1", num = 1, name = "News", categoryId = "c1", epgChannelId = "news" } };
            _app.Core.Sqlite.BuildLocalSqliteCatalog("sc_sc9", cats, live, new List<VodMovieEntity>(), new List<SeriesEntity>(), new List<EpgProgramEntity>());
            _app.AddPlaylist(coded, cats, live, new List<VodMovieEntity>(), new List<SeriesEntity>(),
                new List<EpgProgramEntity> { new EpgProgramEntity { channelEpgId = "news", startEpochSec = _now - 600, endEpochSec = _now + 600, title = "Noon News" } });
            // The current Noon News comes from the programmes given with the playlist, not from
            // the empty catalog built under sc_sc9.
            Assert.Equal("Noon News", Obj(Arr(_app.Get("/api/channel-epg?streamId=l1&epgId=news")["programs"]).Single())["title"]);
        }

        [Fact]
        public void TurboCatalogDownloadFallsBackToOneStreamWhenAPartFails()
        {
            // 3000 movies with names of over 900 characters make the built database larger than 2
            // MiB, as the next assertion checks.
            var movies = Enumerable.Range(1, 3000).Select(i => new VodMovieEntity { streamId = "m" + i, name = new string('x', 900) + i, categoryId = "v1" }).ToList();
            string built = _app.Core.Sqlite.BuildLocalSqliteCatalog("pl_77", new List<MediaCategoryEntity>(), new List<LiveChannelEntity>(), movies, new List<SeriesEntity>(), new List<EpgProgramEntity>()).FilePath;
            byte[] file = File.ReadAllBytes(built);
            Assert.True(file.Length > 2 * 1024 * 1024);

            // A server that offers byte ranges but resets the connection of the first part.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Serves one connection at a time in an endless loop. The loop only stops when
            // server.Stop in the finally block makes AcceptTcpClient throw inside this task.
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = server.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // Reads the method from the request line, then the headers up to the blank
                        // line. From a Range header it keeps the value after '=', e.g. "0-999"
                        // from "Range: bytes=0-999".
                        string method = reader.ReadLine().Split(' ')[0], line, range = null;
                        while ((line = reader.ReadLine()) != "") if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(line.IndexOf('=') + 1);
                        // A request for exactly the first eighth of the file, bytes 0 to Length/8
                        // − 1, is answered by closing with linger zero, which resets the
                        // connection. continue still disposes the client through using.
                        if (range == "0-" + (file.Length / 8 - 1)) { client.Client.LingerState = new LingerOption(true, 0); continue; }
                        // Without Range the whole file is sent with 200. With a Range, bytes
                        // from..to go out with 206 and a Content-Range over the full length.
                        // Accept-Ranges is sent in both cases.
                        long from = range == null ? 0 : long.Parse(range.Split('-')[0]), to = range == null ? file.Length - 1 : long.Parse(range.Split('-')[1]);
                        string head = (range == null ? "HTTP/1.1 200 OK" : $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{to}/{file.Length}")
                            + $"\r\nAccept-Ranges: bytes\r\nContent-Length: {to - from + 1}\r\nConnection: close\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                        // A HEAD request gets the headers with the full Content-Length but no
                        // body.
                        if (method != "HEAD") stream.Write(file, (int)from, (int)(to - from + 1));
                    }
                }
            });
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/x.db";
                // The mount is reported under sc_ plus the lowercased code, sc_ranged.
                Assert.Equal("sc_ranged", _app.Core.Sqlite.DownloadAndMountTurboDbAsync("RANGED", new List<string> { url }, null).Result?.Key);
                // No part files matching *.tmp.p* may remain beside the built catalog after the
                // download finishes.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(built), "*.tmp.p*"));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void MovieDetailListsVariantsOfTheSameTitle()
        {
            // m1 and m2 share cleanTitle Dune and year 2021, so the detail lists both as variants.
            // Their order is not fixed, hence the sort.
            var detail = _app.Get("/api/movie-detail?streamId=m1");
            Assert.Equal(new[] { "m1", "m2" }, Field(detail["variants"], "streamId").OrderBy(x => x));
            // m2's edition label follows from the 4K in its name.
            Assert.Equal("4K UHD", Arr(detail["variants"]).Select(Obj).Single(v => (string)v["streamId"] == "m2")["editionLabel"]);
            // An unknown stream id answers with an error field instead of a detail.
            Assert.Equal("Not found", _app.Get("/api/movie-detail?streamId=zz")["error"]);
        }

        [Fact]
        public void MediaPlatformsArePickedUpFromCategoryNames()
        {
            // Only v1's name mentions Netflix, so exactly one platform is found, counting its two
            // movies m1 and m2.
            var platform = Arr(_app.Get("/api/media-platforms")["platforms"]).Select(Obj).Single();
            Assert.Equal("netflix", platform["platformId"]);
            Assert.Equal(2, platform["movieCount"]);
            var detail = _app.Get("/api/media-platform-detail?platformId=netflix&tab=movies");
            Assert.Equal(new[] { "m1", "m2" }, Field(detail["movies"], "streamId").OrderBy(x => x));
        }

        [Fact]
        public void SportMatchRanksTheLiveGuideMatchFirst()
        {
            // l3 ranks first through its airing programme, whose title names both teams. l2
            // follows because its own name holds both teams.
            var found = Arr(_app.Post("/api/sport-match-channels", new { home = "Real Madrid", away = "Barcelona", sport = "football" })["channels"]).Select(Obj).ToList();
            Assert.Equal(new[] { "l3", "l2" }, found.Select(f => (string)Obj(f["ch"])["streamId"]));
            Assert.Equal(new[] { "LIVE EPG", "MATCH STREAM" }, found.Select(f => (string)f["reason"]));
            Assert.Equal("Real Madrid v Barcelona", found[0]["prog"]);
            // A short first team before a dash stays part of the fixture.
            var fixture = Obj(Arr(_app.Post("/api/sport-match-channels", new { home = "PSG", away = "Lyon", sport = "football" })["channels"]).Single());
            // l6 has no guide id, so it is found by its name alone.
            Assert.Equal("MATCH STREAM", fixture["reason"]);
        }
    }
}

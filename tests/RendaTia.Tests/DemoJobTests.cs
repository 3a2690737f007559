/*
 * Drives each job of the local server over HTTP against the demo catalog, which the constructor
 * loads before every test so that it is the active playlist. Each test changes state through POSTs
 * to endpoints such as /api/control, /api/watch-progress, /api/settings and /api/pin. It then
 * reads the result back with GETs. The static helpers Obj, Arr and Field from TestApp cast the
 * serializer's untyped JSON into dictionaries, arrays and string lists of one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static RendaTia.Tests.TestApp;

namespace RendaTia.Tests
{
    /// <summary>Each job of the page, driven over HTTP against the demo catalog.</summary>
    public class DemoJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own data folder, core
        /// and started server, and favourites, pins or progress never carry over between tests.
        /// </summary>
        private readonly TestApp _app = new TestApp();

        /// <summary>
        /// The response is discarded. Only the side effect counts: the demo playlist becomes
        /// active, and every assertion below depends on that.
        /// </summary>
        public DemoJobTests() { _app.Get("/api/demo"); }

        public void Dispose() => _app.Dispose();

        [Fact]
        public void DemoFillsStateAndLiveChannelsWithNowAndNext()
        {
            var active = Obj(_app.Get("/api/state")["activePlaylist"]);
            Assert.Equal("DEMO", active["type"]);
            // JavaScriptSerializer turns small JSON numbers into int, so boxed ints compare equal
            // element by element.
            Assert.Equal(new object[] { 3, 3, 2 }, new[] { active["channelCount"], active["vodCount"], active["seriesCount"] });

            var live = _app.Get("/api/live");
            Assert.Equal(new[] { "d1", "d2", "d3" }, Field(live["channels"], "streamId"));
            var first = Obj(Arr(live["channels"])[0]);
            // Only the end of the title is checked.
            Assert.EndsWith("Live Now", (string)Obj(first["nowProgram"])["title"]);
            Assert.Equal("Next: Cinema Behind The Scenes", Obj(first["nextProgram"])["title"]);
        }

        [Fact]
        public void ChannelGuideAndGridComeFromTheCatalog()
        {
            // The space in the name is URL-encoded as %20. The three programs for d1 come from the
            // catalog guide.
            var programs = Arr(_app.Get("/api/channel-epg?streamId=d1&epgId=epg1&name=Big%20Buck")["programs"]);
            Assert.Equal(3, programs.Length);

            var grid = _app.Get("/api/epg-grid");
            // The schedule key is used verbatim. It ends in the stream id d2.
            var schedule = Arr(Obj(grid["schedules"])["999999_live_d2"]);
            Assert.Equal(3, schedule.Length);
            // Convert.ToInt64 accepts whichever numeric type the serializer produced for each
            // bound before they are subtracted.
            Assert.True(Convert.ToInt64(grid["gridEnd"]) - Convert.ToInt64(grid["gridStart"]) == 21600);
        }

        [Fact]
        public void MoviesSortAndSearch()
        {
            Assert.Equal(new[] { "m1", "m2", "m3" }, Field(_app.Get("/api/movies?sort=TOP_RATED")["movies"], "streamId"));
            // Field passes each value through Convert.ToString, so years match as strings whether
            // the JSON holds numbers or text.
            Assert.Equal(new[] { "2012", "2010", "2008" }, Field(_app.Get("/api/movies?sort=NEWEST")["movies"], "year"));
            Assert.Equal(new[] { "Big Buck Bunny", "Sintel", "Tears of Steel" }, Field(_app.Get("/api/movies?sort=A_TO_Z")["movies"], "cleanTitle"));
            // The lowercase query matches the title Sintel, so search ignores case.
            Assert.Equal(new[] { "m2" }, Field(_app.Get("/api/movies?q=sintel")["movies"], "streamId"));
            // vod_imax is the category that the lock test below reads m3 from.
            Assert.Contains("vod_imax", Field(_app.Get("/api/movies")["categories"], "categoryId"));
        }

        [Fact]
        public void SeriesListAndDetailWithEpisodes()
        {
            Assert.Equal(2, Arr(_app.Get("/api/series")["series"]).Length);
            var detail = _app.Get("/api/series-detail?seriesId=s1");
            // Only the first season is checked. It must report three episodes.
            Assert.Equal(3, Obj(Arr(detail["seasons"])[0])["episodeCount"]);
            // Season numbers are JSON object keys, so season 1 is looked up as the string "1".
            Assert.Equal(new[] { "ep1", "ep2", "ep3" }, Field(Obj(detail["episodesBySeason"])["1"], "id"));
            // GetStringAsync throws on a non-success status, so an unknown series must answer with
            // a success status and an error field.
            Assert.Equal("Not found", _app.Get("/api/series-detail?seriesId=nope")["error"]);
        }

        [Fact]
        public void SearchFindsChannelsAndMovies()
        {
            var found = _app.Get("/api/search?q=tears");
            Assert.Equal(new[] { "d2" }, Field(found["live"], "streamId"));
            Assert.Equal(new[] { "m1" }, Field(found["movies"], "streamId"));
            // A query of only a space (%20) returns an empty movie list rather than the whole
            // catalog.
            Assert.Empty(Arr(_app.Get("/api/search?q=%20")["movies"]));
        }

        [Fact]
        public void HomeRowsFollowFavouritesAndProgress()
        {
            // One favourite live channel becomes the only entry of the home live row.
            _app.Post("/api/control", new { op = "fav", targetType = "LIVE_CHANNEL", targetId = "d3" });
            // 60000 of 600000 ms is 10% watched, which is enough to put ep2 in the episode resume
            // row.
            _app.Post("/api/watch-progress", new { kind = "EPISODE", seriesId = "s1", episodeId = "ep2", progressMs = 60000, durationMs = 600000 });
            var home = _app.Get("/api/home");
            Assert.Equal(3, Arr(home["topMovies"]).Length);
            Assert.Equal(2, Arr(home["topSeries"]).Length);
            Assert.Equal(new[] { "d3" }, Field(home["liveChannels"], "streamId"));
            Assert.Equal(new[] { "ep2" }, Field(home["episodeResumeRows"], "episodeId"));
        }

        [Fact]
        public void ControlsFavouritePinHideLockAndUnhide()
        {
            _app.Post("/api/control", new { op = "fav", targetType = "MOVIE", targetId = "m2" });
            Assert.Equal(new[] { "m2" }, Field(_app.Get("/api/movies?catId=FAVORITES")["movies"], "streamId"));
            // The second identical fav call toggles the favourite off, so the FAVORITES category
            // is empty again.
            _app.Post("/api/control", new { op = "fav", targetType = "MOVIE", targetId = "m2" });
            Assert.Empty(Arr(_app.Get("/api/movies?catId=FAVORITES")["movies"]));

            _app.Post("/api/control", new { op = "pin", targetType = "LIVE_CHANNEL", targetId = "d3" });
            // Pinning moves d3 ahead of d1 and d2, which otherwise come first.
            Assert.Equal("d3", Field(_app.Get("/api/live")["channels"], "streamId")[0]);

            _app.Post("/api/control", new { op = "hide", targetType = "MOVIE", targetId = "m1" });
            Assert.DoesNotContain("m1", Field(_app.Get("/api/movies")["movies"], "streamId"));
            // unhide_all needs no target and restores every hidden item.
            _app.Post("/api/control", new { op = "unhide_all" });
            Assert.Contains("m1", Field(_app.Get("/api/movies")["movies"], "streamId"));

            _app.Post("/api/control", new { op = "lock", targetType = "MOVIE", targetId = "m3" });
            Assert.DoesNotContain("m3", Field(_app.Get("/api/movies")["movies"], "streamId"));
            // Single throws unless m3 appears exactly once, so a locked movie is dropped from the
            // unfiltered list but still listed in its own category.
            var inCategory = Arr(_app.Get("/api/movies?catId=vod_imax")["movies"]).Select(Obj).Single(m => (string)m["streamId"] == "m3");
            Assert.True((bool)inCategory["isLocked"]);
        }

        [Fact]
        public void SettingsAreSavedAndTheThemeReachesTheWindow()
        {
            string theme = null;
            // The handler must run before Post returns, because the theme is asserted straight
            // after.
            _app.Server.ThemeChanged += t => theme = t;
            var saved = Obj(_app.Post("/api/settings", new { accentTheme = "ARCTIC_ICE", hiddenHomeSections = "topSeries", subtitleFontSizeSp = "30", autoFrameRate = false })["settings"]);
            // The size is posted as the string "30" and comes back as the number 30.
            Assert.Equal(30, saved["subtitleFontSizeSp"]);
            Assert.Equal("ARCTIC_ICE", theme);

            // A fresh core reads the state from disk through the XDG_DATA_HOME this test's TestApp
            // set process-wide, so this proves the settings were saved and not just held in
            // memory.
            var reloaded = new CloudAndIptvManager().State.settings;
            Assert.Equal("topSeries", reloaded.hiddenHomeSections);
            Assert.False(reloaded.autoFrameRate);
        }

        [Fact]
        public void PinChangeChecksTheOldPinAndTheFormat()
        {
            // A fresh data folder accepts 0000 as the current PIN. The order matters here: both
            // failing calls leave the PIN unchanged, the third sets 1234, and the verify calls
            // then check against the new value.
            Assert.Equal("Current PIN is incorrect.", _app.Post("/api/pin", new { oldPin = "1111", newPin = "2222" })["error"]);
            Assert.Equal("Enter a 4-digit PIN.", _app.Post("/api/pin", new { oldPin = "0000", newPin = "12a4" })["error"]);
            Assert.True((bool)_app.Post("/api/pin", new { oldPin = "0000", newPin = "1234" })["ok"]);
            Assert.True((bool)_app.Post("/api/pin", new { mode = "verify", pin = "1234" })["ok"]);
            Assert.False((bool)_app.Post("/api/pin", new { mode = "verify", pin = "0000" })["ok"]);
        }

        [Fact]
        public void WatchProgressFillsContinueUntilRemoved()
        {
            _app.Post("/api/watch-progress", new { kind = "MOVIE", streamId = "m2", progressMs = 60000, durationMs = 600000 });
            // Single requires exactly one entry in CONTINUE, the movie with saved progress.
            var cont = Arr(_app.Get("/api/movies?catId=CONTINUE")["movies"]).Select(Obj).Single();
            Assert.Equal("m2", cont["streamId"]);
            Assert.Equal(60000, Convert.ToInt64(cont["watchProgressMs"]));
            // remove_cw clears the progress, so the CONTINUE category empties.
            _app.Post("/api/control", new { op = "remove_cw", targetType = "MOVIE", targetId = "m2" });
            Assert.Empty(Arr(_app.Get("/api/movies?catId=CONTINUE")["movies"]));
        }

        [Fact]
        public void MultiviewSetClearAndClearAll()
        {
            _app.Post("/api/multiview", new { op = "set", slotIndex = 1, streamId = "d2" });
            // Each set returns the whole slot array indexed by slotIndex, and slots never set are
            // null.
            var slots = Arr(_app.Post("/api/multiview", new { op = "set", slotIndex = 3, streamId = "d3" })["slots"]);
            Assert.Null(slots[0]);
            Assert.Equal("d2", Obj(slots[1])["streamId"]);
            Assert.Equal("d3", Obj(slots[3])["streamId"]);
            Assert.Null(Arr(_app.Post("/api/multiview", new { op = "clear", slotIndex = 1 })["slots"])[1]);
            // clear_all leaves every slot null.
            Assert.True(Arr(_app.Post("/api/multiview", new { op = "clear_all" })["slots"]).All(s => s == null));
        }

        [Fact]
        public void NativePlayerRequestsGoThroughTheLocalProxy()
        {
            var calls = new List<string>();
            // The handler records op, url, isLive and startMs, so the expected strings below pin
            // down exactly how the server rewrites each request.
            _app.Server.NativePlayerRequested += (op, url, title, sub, isLive, startMs) => calls.Add(op + " " + url + " " + isLive + " " + startMs);
            _app.Post("/api/native-player", new { op = "play", url = "http://provider.invalid/live/a.m3u8", title = "A", isLive = true });
            _app.Post("/api/native-player", new { op = "play", url = "/api/local-file?rel=x.mp4", startMs = 5000 });
            _app.Post("/api/native-player", new { op = "stop" });
            // A remote URL is rewritten to BaseUrl/proxy/hls, with the original escaped into url
            // and a ua parameter added. A relative /api/local-file path is only prefixed with
            // BaseUrl. A stop request carries an empty url, false and 0.
            Assert.Equal(new[]
            {
                "play " + _app.Server.BaseUrl + "/proxy/hls?url=http%3A%2F%2Fprovider.invalid%2Flive%2Fa.m3u8&ua=TiviMates True 0",
                "play " + _app.Server.BaseUrl + "/api/local-file?rel=x.mp4 False 5000",
                "stop  False 0"
            }, calls);
        }

        [Fact]
        public void UnknownPathsAndMissingDownloadsAnswer404()
        {
            // GetAsync is used instead of GetStringAsync, which would throw on 404 before the
            // status could be checked.
            Assert.Equal(404, (int)_app.Http.GetAsync(_app.Server.BaseUrl + "/nope.txt").Result.StatusCode);
            // A rel path that climbs out with ../ segments is answered with 404.
            Assert.Equal(404, (int)_app.Http.GetAsync(_app.Server.BaseUrl + "/api/local-file?rel=..%2F..%2Fetc%2Fpasswd").Result.StatusCode);
            Assert.Equal(404, (int)_app.Http.GetAsync(_app.Server.BaseUrl + "/api/unknown").Result.StatusCode);
        }
    }
}

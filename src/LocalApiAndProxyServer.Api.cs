/*
 * Routes local HTTP API requests by lower-cased path to handlers that read and change the shared
 * core state, query the per-playlist SQLite catalog, call remote services, and write JSON, audio
 * or video responses. Most branches rely on the active playlist and its user overlay, resolved
 * once at the top, and return an empty JSON payload of the same shape when no playlist is active.
 * Branches that change data update settings, overlay collections or multiview slots in place, then
 * call SaveState, often followed by a profile backup push that is not awaited. Download and
 * continue-watching work is started on background tasks that outlive the response. Local files are
 * streamed with byte-range support, and unknown paths get a bare 404.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace RendaTia
{
    public partial class LocalApiAndProxyServer : IDisposable
    {
        /// <summary>
        /// Dispatches one request. Each case writes and closes its own response before returning,
        /// so nothing may write to resp after this method returns. Matching ignores case because
        /// the path is lower-cased before the switch, but query and body values keep their case.
        /// </summary>
        private async Task HandleApiAsync(HttpListenerRequest req, HttpListenerResponse resp, string path)
        {
            // The active playlist and its overlay are resolved once per request, before the
            // switch, so every case sees the same snapshot even if a case such as
            // /api/playlist/action switches playlists.
            var pl = _core.ActivePlaylist;
            // With no active playlist, a new empty PlaylistUserOverlay is used, so cases that only
            // read ov, such as /api/state counting downloads, need no null check.
            var ov = pl != null ? _core.GetOverlay(pl.id) : new PlaylistUserOverlay();

            switch (path.ToLowerInvariant())
            {
                case "/api/intro-audio":
                    // The intro audio is cached as a file under the app data root and is shared
                    // across requests.
                    string intro = Path.Combine(_core.AppDataRoot, "bunny_intro_audio.mp3");
                    // The cache is refreshed when the file is missing, is 4096 bytes or smaller,
                    // or was written at least 6 hours ago. For example, a valid file written 7
                    // hours ago is downloaded again.
                    if (!File.Exists(intro) || new FileInfo(intro).Length <= 4096 || (DateTime.UtcNow - File.GetLastWriteTimeUtc(intro)).TotalHours >= 6)
                    {
                        // The two URLs are tried in order. The first body larger than 4096 bytes
                        // overwrites the cache and ends the loop, while an exception or a short
                        // body moves on to the next URL.
                        string[] urls = { "https://intro.media-service.example/intro.mp3", "https://api.media-service.example/api/v2/media/intro.mp3" };
                        foreach (string u in urls)
                        {
                            try
                            {
                                byte[] data = await _core.ApiHttp.GetByteArrayAsync(u);
                                if (data != null && data.Length > 4096) { File.WriteAllBytes(intro, data); break; }
                            }
                            catch { }
                        }
                    }
                    // The file is checked again after the refresh attempt. A stale but still valid
                    // cached file is therefore served when every download fails, and only a
                    // missing or too-small file yields 404.
                    if (File.Exists(intro) && new FileInfo(intro).Length > 4096)
                    {
                        // The whole file is buffered in memory and sent with an explicit length,
                        // then the response is closed here instead of through WriteJson.
                        byte[] data = File.ReadAllBytes(intro);
                        resp.StatusCode = 200; resp.ContentType = "audio/mpeg"; resp.ContentLength64 = data.Length;
                        await resp.OutputStream.WriteAsync(data, 0, data.Length); resp.Close();
                    }
                    else { resp.StatusCode = 404; resp.Close(); }
                    return;

                case "/api/story-translations":
                    // Only tv, in any case, selects the tv path. A missing or any other mediaType
                    // value becomes movie.
                    string smt = (QueryParam(req, "mediaType") ?? "movie").ToLowerInvariant() == "tv" ? "tv" : "movie";
                    // A missing or non-numeric tmdbId becomes 0, which skips the remote call and
                    // returns an empty translations list.
                    int stmdbId = int.TryParse(QueryParam(req, "tmdbId"), out int parsedTmdbId) ? parsedTmdbId : 0;
                    var storyTranslations = new List<object>();
                    if (stmdbId > 0)
                    {
                        try
                        {
                            // Requests the title's translation list from the TMDB v3 API, under
                            // the tv or movie path chosen above.
                            string surl = $"https://api.themoviedb.org/3/{smt}/{stmdbId}/translations?api_key=YOUR_TMDB_API_KEY";
                            string tjson = await _core.ApiHttp.GetStringAsync(surl);
                            // The JSON is parsed into dictionaries and object arrays. If the root
                            // or its translations entry has another shape, trans ends up null and
                            // the loop below is skipped.
                            var td = NewJson().DeserializeObject(tjson) as Dictionary<string, object>;
                            var trans = td != null && td.TryGetValue("translations", out object tv) ? tv as object[] : null;
                            // Maps the ten supported language codes to labels in each language's
                            // own script. The comparer ignores case, so codes from the response
                            // match whatever their case.
                            var storyLanguageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["ar"] = "العربية",
                                ["en"] = "English",
                                ["de"] = "Deutsch",
                                ["fr"] = "Français",
                                ["es"] = "Español",
                                ["tr"] = "Türkçe",
                                ["it"] = "Italiano",
                                ["ru"] = "Русский",
                                ["pt"] = "Português",
                                ["nl"] = "Nederlands"
                            };
                            // Fixes the order of the output, independent of the order in which
                            // translations arrive in the response.
                            string[] requestedStoryLanguages = { "ar", "en", "de", "fr", "es", "tr", "it", "ru", "pt", "nl" };
                            var storyOverviews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            if (trans != null)
                            {
                                foreach (var tr in trans.OfType<Dictionary<string, object>>())
                                {
                                    // The language code is lower-cased before lookup, and entries
                                    // for languages outside the supported set are dropped.
                                    string iso = CloudAndIptvManager.Str(tr, "iso_639_1").ToLowerInvariant();
                                    if (!storyLanguageNames.ContainsKey(iso)) continue;
                                    var tdata = tr.TryGetValue("data", out object tdobj) ? tdobj as Dictionary<string, object> : null;
                                    // A missing data object or a missing overview gives an empty
                                    // string, which the length check below then rejects.
                                    string text = tdata != null ? CloudAndIptvManager.Str(tdata, "overview").Trim() : "";
                                    // Overviews shorter than 8 characters after trimming are
                                    // skipped.
                                    if (text.Length < 8) continue;
                                    // When a language appears more than once, for example as
                                    // several regional variants, the longest overview wins. A
                                    // 120-character text replaces an earlier 90-character one, and
                                    // an equal-length one does not.
                                    if (!storyOverviews.TryGetValue(iso, out string existing) || text.Length > existing.Length)
                                        storyOverviews[iso] = text;
                                }
                            }
                            // Only languages that produced an overview are emitted, so the list
                            // can be empty or hold fewer than ten entries.
                            foreach (string iso in requestedStoryLanguages)
                            {
                                if (storyOverviews.TryGetValue(iso, out string text))
                                    storyTranslations.Add(new { iso = iso, label = storyLanguageNames[iso], overview = text });
                            }
                        }
                        catch { }
                    }
                    // Network and parse failures are swallowed above, so the client always
                    // receives a translations array, possibly empty, and never an error status.
                    WriteJson(resp, new { translations = storyTranslations }); return;

                case "/api/state":
                    // Counts the overlay's media controls flagged as downloaded. With no active
                    // playlist this is 0, because the overlay is empty.
                    int dlCount = ov.mediaControls.Count(c => c.isDownloaded);
                    // Sends a full snapshot for the client. vlcAvailable is true only when
                    // FindVlcPath returns a non-empty path, and both it and winEngine are worked
                    // out again on every call.
                    WriteJson(resp, new
                    {
                        stateRevision = _core.StateRevision,
                        appVersion = CloudAndIptvManager.AppVersionName,
                        appVersionCode = CloudAndIptvManager.AppVersionCode,
                        settings = _core.State.settings,
                        playlists = _core.State.playlists,
                        activePlaylist = pl,
                        activeLinkCode = pl != null ? CloudAndIptvManager.DeriveShortLinkCode(pl) : "",
                        pairing = _core.ActivePairing,
                        isSyncing = _core.IsSyncing,
                        syncMessage = _core.SyncMessage,
                        pinStatusMessage = _core.PinStatusMessage,
                        downloadsCount = dlCount,
                        baseUrl = BaseUrl,
                        vlcAvailable = !string.IsNullOrEmpty(FindVlcPath()),
                        winEngine = WindowsEngineCapabilities.DetectCapabilities()
                    });
                    return;

                case "/api/home":
                    // With no active playlist the home payload is just ok=true, with no rows at
                    // all.
                    if (pl == null) { WriteJson(resp, new { ok = true }); return; }
                    // The opened database handle is used only by the favorite-channels lookup.
                    // When it is null, the live row is an empty list.
                    var pldb = _core.Sqlite.GetOpened(pl);
                    // Every row drops adult items after the query, so a row can hold fewer items
                    // than its limit.
                    var topMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 36).Where(m => !m.isAdult).ToList();
                    var newestMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "NEWEST", 24).Where(m => !m.isAdult).ToList();
                    var topSeries = _core.Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 24).Where(s => !s.isAdult).ToList();
                    var continueMovies = _core.Sqlite.QueryMovies(pl, ov, "CONTINUE", "", "FEATURED", 20).Where(m => !m.isAdult).ToList();
                    var liveChannels = pldb != null ? _core.Sqlite.QueryLiveByIds(pl, pldb, ov, ov.favChannels).Where(ch => !ch.isAdult).ToList() : new List<LiveChannelEntity>();
                    var favoriteMovies = _core.Sqlite.QueryMovies(pl, ov, "FAVORITES", "", "FEATURED", 24).Where(m => !m.isAdult).ToList();
                    var favoriteSeries = _core.Sqlite.QuerySeries(pl, ov, "FAVORITES", "", "FEATURED", 24).Where(s => !s.isAdult).ToList();
                    // Only hidden controls are sent, reduced to type, id and the hidden flag.
                    var mediaControls = ov.mediaControls.Where(c => c.isHidden).Select(c => new UserMediaControlEntity { targetType = c.targetType, targetId = c.targetId, isHidden = true }).ToList();
                    // Keeps episodes watched between 2% and 95% of their length, newest first, at
                    // most 16. For example, 30 of 45 minutes is about 67% and kept, while 44 of 45
                    // minutes is about 98% and dropped. A zero duration is excluded before either
                    // division.
                    var episodeWatches = ov.episodeWatches.Where(ew => ew.watchProgressMs > 0 && ew.watchDurationMs > 0 && (double)ew.watchProgressMs / ew.watchDurationMs >= 0.02 && (double)ew.watchProgressMs / ew.watchDurationMs <= 0.95).OrderByDescending(ew => ew.lastWatchedAt).Take(16).ToList();
                    var forYou = _core.ComputeForYou(pl);
                    var platforms = _core.Sqlite.QueryMediaPlatforms(pl, ov);
                    // The continue-watching query runs in the background. This response does not
                    // wait for it, and any exception it throws is not observed here.
                    _ = Task.Run(async () => await _core.QueryContinueWatchingAsync());
                    // topMovies is queried with a limit of 36 but only its first 6 items are sent,
                    // while the other rows are sent whole.
                    WriteJson(resp, new
                    {
                        topMovies = topMovies.Take(6).ToList(),
                        mediaPlatforms = platforms,
                        continueMovies,
                        episodeResumeRows = episodeWatches,
                        mediaControls,
                        forYouMovies = forYou.forYouMovies,
                        forYouReason = forYou.reason,
                        forYouSeries = forYou.forYouSeries,
                        forYouSeriesReason = forYou.seriesReason,
                        liveChannels,
                        favoriteMovies,
                        favoriteSeries,
                        newestMovies,
                        topSeries
                    });
                    return;

                case "/api/media-platforms":
                    // An empty platforms array keeps the response shape when no playlist is
                    // active.
                    if (pl == null) { WriteJson(resp, new { platforms = new object[0] }); return; }
                    var platformList = _core.Sqlite.QueryMediaPlatforms(pl, ov);
                    WriteJson(resp, new { platforms = platformList }); return;

                case "/api/media-platform-detail":
                    // An empty detail object keeps the response shape when no playlist is active.
                    if (pl == null) { WriteJson(resp, new MediaPlatformDetailDto()); return; }
                    string platformId = QueryParam(req, "platformId");
                    string tab = QueryParam(req, "tab");
                    string genre = QueryParam(req, "genre");
                    string sort = QueryParam(req, "sort");
                    // A missing sort means FEATURED. platformId, tab and genre are passed on as
                    // given, possibly null.
                    if (string.IsNullOrEmpty(sort)) sort = "FEATURED";
                    // A non-positive or unparsable limit falls back to 240.
                    int platformLimit = int.TryParse(QueryParam(req, "limit"), out int pLimit) && pLimit > 0 ? pLimit : 240;
                    var platformDetail = _core.Sqlite.QueryMediaPlatformDetail(pl, ov, platformId, tab, genre, sort, platformLimit);
                    WriteJson(resp, platformDetail); return;

                case "/api/imdb-top10":
                    if (pl == null) { WriteJson(resp, new { movies = new object[0], series = new object[0] }); return; }
                    // The helper returns a pair: Item1 is sent as movies and Item2 as series.
                    var imdb = await ComputeProfileImdbTop10Async(pl, ov);
                    WriteJson(resp, new { movies = imdb.Item1, series = imdb.Item2}); return;

                case "/api/channel-epg":
                    if (pl == null) { WriteJson(resp, new { programs = new object[0] }); return; }
                    string ceStreamId = QueryParam(req, "streamId");
                    string ceEpgId = QueryParam(req, "epgId");
                    string ceName = QueryParam(req, "name");
                    string ceCatName = QueryParam(req, "catName");
                    // Current Unix time in seconds, the unit that the program start and end fields
                    // are compared in.
                    long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // When an EPG id is given, it is used as the program lookup key instead of the
                    // stream id.
                    string queryStreamId = !string.IsNullOrEmpty(ceEpgId) ? ceEpgId : ceStreamId;
                    // The lookup window runs from 6 hours (21600 s) before now to 24 hours (86400
                    // s) after now.
                    var programs = _core.Sqlite.QueryChannelPrograms(pl, queryStreamId, nowSec - 21600, nowSec + 86400);
                    // A program is current when now falls within its start and end, with both ends
                    // counting as inside.
                    bool hasCurrent = programs.Any(p => p.startEpochSec <= nowSec && p.endEpochSec >= nowSec);
                    // The cloud EPG is consulted only when no local program covers now and a
                    // channel name is known.
                    if (!hasCurrent && !string.IsNullOrWhiteSpace(ceName))
                    {
                        var cloudPrograms = await _core.ResolveCloudChannelEpgAsync(pl, ceStreamId, ceName, ceCatName, ceEpgId);
                        // The cloud result replaces the local list only when it is non-empty, so
                        // an empty cloud answer keeps the local programs.
                        if (cloudPrograms.Count > 0)
                            programs = cloudPrograms;
                    }
                    WriteJson(resp, new { programs });
                    return;

                case "/api/epg-grid":
                    if (pl == null) { WriteJson(resp, new { categories = new object[0], schedules = new Dictionary<string, object>() }); return; }
                    string gridCatId = QueryParam(req, "catId");
                    // A missing catId means ALL categories.
                    if (string.IsNullOrEmpty(gridCatId)) gridCatId = "ALL";
                    var gridCats = _core.Sqlite.GetCategories(pl, "LIVE", ov, true);
                    // At most 90 channels are loaded, and each of them causes one schedule query
                    // in the loop below.
                    var gridChannels = _core.Sqlite.QueryLiveChannels(pl, ov, gridCatId, "", 90);
                    long nowSecs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The grid starts one half hour before the current half-hour boundary. For
                    // example, now at 10:47 floors to 10:30 and minus 1800 s gives 10:00; adding
                    // 21600 s ends the grid at 16:00.
                    long gridStart = (nowSecs / 1800) * 1800 - 1800;
                    long gridEnd = gridStart + 21600;
                    var schedules = new Dictionary<string, object>();
                    foreach (var ch in gridChannels)
                    {
                        // The EPG channel id is used when present and the stream id otherwise.
                        // Schedules are keyed by channel uid, so two channels sharing an EPG id
                        // still get separate entries.
                        string queryEpgId = !string.IsNullOrEmpty(ch.epgChannelId) ? ch.epgChannelId : ch.streamId;
                        schedules[ch.uid] = _core.Sqlite.QueryChannelPrograms(pl, queryEpgId, gridStart, gridEnd);
                    }
                    WriteJson(resp, new { gridStart, gridEnd, nowSec = nowSecs, categories = gridCats, channels = gridChannels, schedules });
                    return;

                case "/api/catchup-url":
                    // A catch-up URL needs a server URL and a username. Without either, the url
                    // field is empty instead of an error.
                    if (pl == null || string.IsNullOrEmpty(pl.serverUrl) || string.IsNullOrEmpty(pl.username)) { WriteJson(resp, new { url = "" }); return; }
                    string caStreamId = QueryParam(req, "streamId");
                    long caStartSec = long.TryParse(QueryParam(req, "startSec"), out long extStart) ? extStart : 0;
                    // A missing or invalid startSec or endSec becomes 0.
                    long caEndSec = long.TryParse(QueryParam(req, "endSec"), out long extEnd) ? extEnd : 0;
                    // The duration in whole minutes is end minus start, raised to at least 5. For
                    // example, 1000 to 4600 gives 60, while missing times give 0 and thus 5.
                    int durationMin = Math.Max(5, (int)((caEndSec - caStartSec) / 60));
                    var startUtc = DateTimeOffset.FromUnixTimeSeconds(caStartSec).UtcDateTime;
                    // The start is formatted in UTC with the invariant culture, so the digits and
                    // separators do not depend on the machine's locale.
                    string caStartStr = startUtc.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
                    // The extension is the playlist's stream format, lower-cased, and ts when the
                    // format is unset.
                    string caFmt = string.IsNullOrEmpty(pl.streamFormat) ? "ts" : pl.streamFormat.ToLowerInvariant();
                    // The username and password are escaped as path segments, while the stream id
                    // is inserted as given.
                    string catchupUrl = $"{pl.serverUrl.TrimEnd('/')}/timeshift/{Uri.EscapeDataString(pl.username)}/{Uri.EscapeDataString(pl.password)}/{durationMin}/{caStartStr}/{caStreamId}.{caFmt}";
                    WriteJson(resp, new { url = catchupUrl });
                    return;

                case "/api/live":
                    long reqPlaylistIdRaw;
                    // A positive playlistId selects that playlist. Otherwise the active playlist's
                    // id is used, or 0 when there is none.
                    long reqPlaylistId = long.TryParse(QueryParam(req, "playlistId"), out reqPlaylistIdRaw) && reqPlaylistIdRaw > 0 ? reqPlaylistIdRaw : (pl != null ? pl.id : 0);
                    // An id that matches no known playlist falls back to the active playlist,
                    // which may itself be null.
                    var targetPl = _core.State.playlists.FirstOrDefault(px => px.id == reqPlaylistId) ?? pl;
                    if (targetPl == null) { WriteJson(resp, new { categories = new object[0], channels = new object[0] }); return; }
                    // The overlay is taken from the target playlist, not the active one, so the
                    // counts and filters below reflect that playlist.
                    var targetOv = _core.GetOverlay(targetPl.id);
                    string catId = QueryParam(req, "catId");
                    // A missing catId means ALL; q may be null or empty.
                    if (string.IsNullOrEmpty(catId)) catId = "ALL";
                    string q = QueryParam(req, "q");
                    // A non-positive or invalid limit falls back to 350 channels.
                    int limit = int.TryParse(QueryParam(req, "limit"), out int lLimit) && lLimit > 0 ? lLimit : 350;
                    var cats = _core.Sqlite.GetCategories(targetPl, "LIVE", targetOv, true);
                    var chans = _core.Sqlite.QueryLiveChannels(targetPl, targetOv, catId, q, limit);
                    // pCount is the playlist's channel count, while favCount and watchCount come
                    // from the target overlay.
                    WriteJson(resp, new { pCount = targetPl.channelCount, favCount = targetOv.favChannels.Count, watchCount = targetOv.recentChannels.Count, categories = cats, channels = chans });
                    return;

                case "/api/demo":
                    // Activates the demo playlist and returns it. This case needs no active
                    // playlist.
                    var demoPlaylist = _core.ActivateDemoPlaylist();
                    WriteJson(resp, new { ok = true, playlist = demoPlaylist }); return;

                case "/api/movies":
                    if (pl == null) { WriteJson(resp, new { categories = new object[0], movies = new object[0] }); return; }
                    string mCatId = QueryParam(req, "catId"); if (string.IsNullOrEmpty(mCatId)) mCatId = "ALL";
                    string mq = QueryParam(req, "q");
                    string mSort = QueryParam(req, "sort"); if (string.IsNullOrEmpty(mSort)) mSort = "FEATURED";
                    // A missing catId means ALL, a missing sort means FEATURED, and a non-positive
                    // or invalid limit means 180.
                    int mLimit = int.TryParse(QueryParam(req, "limit"), out int mlVal) && mlVal > 0 ? mlVal : 180;
                    var mCats = _core.Sqlite.GetCategories(pl, "VOD", ov, true);
                    var movies = _core.Sqlite.QueryMovies(pl, ov, mCatId, mq, mSort, mLimit);
                    // pCount is the playlist's VOD count, while favCount and watchCount come from
                    // the overlay.
                    WriteJson(resp, new { pCount = pl.vodCount, favCount = ov.favMovies.Count, watchCount = ov.movieWatches.Count, categories = mCats, movies = movies });
                    return;

                case "/api/movie-detail":
                    if (pl == null) { WriteJson(resp, new { error = "No playlist" }); return; }
                    string movieStreamId = QueryParam(req, "streamId");
                    var mPlDb = _core.Sqlite.GetOpened(pl);
                    // The movie is looked up by stream id in the active playlist's database. An
                    // unknown id yields an error object with a 200 status instead of a failure
                    // code.
                    var movie = _core.Sqlite.QueryMoviesByIds(pl, mPlDb, ov, new[] { movieStreamId }).FirstOrDefault();
                    if (movie == null) { WriteJson(resp, new { error = "Not found" }); return; }
                    // Enrichment returns a movie object that replaces the local variable, and
                    // every later step uses that returned object.
                    movie = await _core.EnrichMovieDetailAsync(pl, movie);
                    // Variants are matched on the clean title and the TMDB id, with 0 when the
                    // movie has none.
                    var variants = _core.Sqlite.FindMovieVariants(pl, ov, movie.cleanTitle, movie.tmdbId ?? 0);
                    // Fetches 14 top-rated titles from the same category so that, after removing
                    // the movie itself, up to 12 related titles remain.
                    var related = _core.Sqlite.QueryMovies(pl, ov, movie.categoryId, "", "TOP_RATED", 14).Where(m => m.streamId != movie.streamId).Take(12).ToList();
                    WriteJson(resp, new { movie, variants, related });
                    return;

                case "/api/series":
                    if (pl == null) { WriteJson(resp, new { categories = new object[0], series = new object[0] }); return; }
                    string sCatId = QueryParam(req, "catId"); if (string.IsNullOrEmpty(sCatId)) sCatId = "ALL";
                    string sq = QueryParam(req, "q");
                    string sSort = QueryParam(req, "sort"); if (string.IsNullOrEmpty(sSort)) sSort = "FEATURED";
                    // Same defaults as the movie list: ALL, FEATURED and a limit of 180.
                    int sLimit = int.TryParse(QueryParam(req, "limit"), out int slVal) && slVal > 0 ? slVal : 180;
                    var sCats = _core.Sqlite.GetCategories(pl, "SERIES", ov, true);
                    var seriesList = _core.Sqlite.QuerySeries(pl, ov, sCatId, sq, sSort, sLimit);
                    // Unlike the movie list, this response carries no watchCount.
                    WriteJson(resp, new { pCount = pl.seriesCount, favCount = ov.favSeries.Count, categories = sCats, series = seriesList });
                    return;

                case "/api/series-detail":
                    if (pl == null) { WriteJson(resp, new { error = "No playlist" }); return; }
                    // The series is looked up by the seriesId parameter, not by streamId.
                    string seriesStreamId = QueryParam(req, "seriesId");
                    var sPlDb = _core.Sqlite.GetOpened(pl);
                    var series = _core.Sqlite.QuerySeriesByIds(pl, sPlDb, ov, new[] { seriesStreamId }).FirstOrDefault();
                    if (series == null) { WriteJson(resp, new { error = "Not found" }); return; }
                    var seriesDetail = await _core.FetchSeriesDetailAsync(pl, series);
                    var seasonsDict = new Dictionary<string, List<EpisodeItemDto>>();
                    // Seasons are sorted by key and keyed by invariant-culture strings, so they
                    // serialize as JSON property names in ascending order. A null episode list
                    // becomes an empty list.
                    if (seriesDetail.epMap != null) foreach (var kv in seriesDetail.epMap.OrderBy(k => k.Key)) seasonsDict[kv.Key.ToString(CultureInfo.InvariantCulture)] = kv.Value ?? new List<EpisodeItemDto>();
                    WriteJson(resp, new { series = seriesDetail.series, seasons = seriesDetail.seasons, episodesBySeason = seasonsDict });
                    return;

                case "/api/search":
                    if (pl == null) { WriteJson(resp, new { live = new object[0], movies = new object[0], series = new object[0] }); return; }
                    string qVal = QueryParam(req, "q");
                    // A blank or whitespace query returns empty arrays without touching the
                    // database.
                    if (string.IsNullOrWhiteSpace(qVal)) { WriteJson(resp, new { live = new object[0], movies = new object[0], series = new object[0] }); return; }
                    // Each kind has its own limit (40 live, 48 movies, 48 series), applied before
                    // adult items are removed, so fewer may be returned.
                    var sLive = _core.Sqlite.QueryLiveChannels(pl, ov, "ALL", qVal, 40).Where(ch => !ch.isAdult).ToList();
                    var sMov = _core.Sqlite.QueryMovies(pl, ov, "ALL", qVal, "TOP_RATED", 48).Where(m => !m.isAdult).ToList();
                    var sSer = _core.Sqlite.QuerySeries(pl, ov, "ALL", qVal, "TOP_RATED", 48).Where(s => !s.isAdult).ToList();
                    WriteJson(resp, new { live = sLive, movies = sMov, series = sSer });
                    return;

                case "/api/pair/refresh":
                    // Starts a new pairing session and returns the session object exactly as
                    // produced.
                    var pairing = await _core.StartPairingSessionAsync();
                    WriteJson(resp, pairing); return;

                case "/api/link-key":
                    var linkParams = await ReadBodyDictAsync(req);
                    string linkKey = CloudAndIptvManager.Str(linkParams, "key");
                    // The key is read from the JSON body and passed on without checks; the
                    // result's ok and msg are copied into the response.
                    var linkRes = await _core.LinkDeviceByKeyAsync(linkKey);
                    WriteJson(resp, new { ok = linkRes.ok, message = linkRes.msg }); return;

                case "/api/playlist/action":
                    var actParams = await ReadBodyDictAsync(req);
                    string act = CloudAndIptvManager.Str(actParams, "action");
                    // A missing or non-numeric playlistId is handed on as the value returned by
                    // Long.
                    long actPlId = CloudAndIptvManager.Long(actParams, "playlistId");
                    // Unknown actions do nothing but still return ok=true. A sync without a
                    // positive id uses the active playlist's id, or 0 when there is none.
                    if (act == "switch") await _core.SwitchPlaylistAsync(actPlId);
                    else if (act == "delete") _core.DeletePlaylist(actPlId);
                    else if (act == "sync") await _core.SyncPlaylistAsync(actPlId > 0 ? actPlId : (pl != null ? pl.id : 0));
                    WriteJson(resp, new { ok = true }); return;

                case "/api/settings":
                    // Only keys present in the body are applied, so a partial body leaves every
                    // other setting unchanged.
                    var stParams = await ReadBodyDictAsync(req);
                    var setts = _core.State.settings;
                    if (stParams.ContainsKey("engineMode")) setts.engineMode = CloudAndIptvManager.Str(stParams, "engineMode");
                    if (stParams.ContainsKey("bufferProfile")) setts.bufferProfile = CloudAndIptvManager.Str(stParams, "bufferProfile");
                    // Convert.ToBoolean accepts JSON booleans and the strings true and false in
                    // any case. Any other string throws, which aborts this request before the
                    // state is saved.
                    if (stParams.ContainsKey("tunneledPlayback")) setts.tunneledPlayback = Convert.ToBoolean(stParams["tunneledPlayback"]);
                    if (stParams.ContainsKey("autoFrameRate")) setts.autoFrameRate = Convert.ToBoolean(stParams["autoFrameRate"]);
                    if (stParams.ContainsKey("audioPassthrough")) setts.audioPassthrough = Convert.ToBoolean(stParams["audioPassthrough"]);
                    if (stParams.ContainsKey("audioSoundMode")) setts.audioSoundMode = CloudAndIptvManager.Str(stParams, "audioSoundMode");
                    if (stParams.ContainsKey("audioBoostPercent")) setts.audioBoostPercent = CloudAndIptvManager.Int(CloudAndIptvManager.Str(stParams, "audioBoostPercent"), 0);
                    if (stParams.ContainsKey("aspectRatio")) setts.aspectRatio = CloudAndIptvManager.Str(stParams, "aspectRatio");
                    // Changing the default stream format also rewrites the active playlist's
                    // format, which the catch-up and event-channel URLs in this file read.
                    if (stParams.ContainsKey("defaultStreamFormat")) { setts.defaultStreamFormat = CloudAndIptvManager.Str(stParams, "defaultStreamFormat"); if (pl != null) pl.streamFormat = setts.defaultStreamFormat; }
                    if (stParams.ContainsKey("subtitleBackgroundEnabled")) setts.subtitleBackgroundEnabled = Convert.ToBoolean(stParams["subtitleBackgroundEnabled"]);
                    if (stParams.ContainsKey("subtitleFontSizeSp")) setts.subtitleFontSizeSp = CloudAndIptvManager.Int(CloudAndIptvManager.Str(stParams, "subtitleFontSizeSp"), 22);
                    if (stParams.ContainsKey("defaultSubtitleLanguage")) setts.defaultSubtitleLanguage = CloudAndIptvManager.Str(stParams, "defaultSubtitleLanguage");
                    if (stParams.ContainsKey("defaultAudioLanguage")) setts.defaultAudioLanguage = CloudAndIptvManager.Str(stParams, "defaultAudioLanguage");
                    if (stParams.ContainsKey("appLanguage")) setts.appLanguage = CloudAndIptvManager.Str(stParams, "appLanguage");
                    if (stParams.ContainsKey("hiddenHomeSections")) setts.hiddenHomeSections = CloudAndIptvManager.Str(stParams, "hiddenHomeSections");
                    if (stParams.ContainsKey("setupWizardCompleted")) setts.setupWizardCompleted = Convert.ToBoolean(stParams["setupWizardCompleted"]);
                    if (stParams.ContainsKey("accentTheme")) {
                        setts.accentTheme = CloudAndIptvManager.Str(stParams, "accentTheme");
                        // The theme event is raised after the new value is stored, so handlers
                        // reading the settings see it.
                        ThemeChanged?.Invoke(setts.accentTheme);
                    }
                    // State is saved before the backup push, and the push is started without being
                    // awaited.
                    _core.SaveState();
                    _core.PushActiveProfileBackupAsync();
                    WriteJson(resp, new { ok = true, settings = setts }); return;

                case "/api/control":
                    // Every control operation acts on the active playlist's overlay, so with none
                    // the request only returns ok=false.
                    if (pl == null) { WriteJson(resp, new { ok = false }); return; }
                    var conParams = await ReadBodyDictAsync(req);
                    string ctrlOp = CloudAndIptvManager.Str(conParams, "op");
                    string targetType = CloudAndIptvManager.Str(conParams, "targetType");
                    string targetId = CloudAndIptvManager.Str(conParams, "targetId");
                    string titleVal = CloudAndIptvManager.Str(conParams, "title");
                    string posterVal = CloudAndIptvManager.Str(conParams, "posterUrl");

                    // unhide_all clears the hidden flag on every control but leaves pins and locks
                    // as they are.
                    if (ctrlOp == "unhide_all") {
                        foreach (var c in ov.mediaControls) c.isHidden = false;
                    }
                    else if (ctrlOp == "remove_cw")
                    {
                        // For MOVIE the progress entry keyed by targetId is removed.
                        if (targetType == "MOVIE" && !string.IsNullOrEmpty(targetId)) ov.movieWatches.Remove(targetId);
                        else if ((targetType == "EPISODE" || targetType == "SERIES") && !string.IsNullOrEmpty(targetId)) ov.episodeWatches.RemoveAll(e => e.episodeId == targetId || e.seriesId == targetId);
                    }
                    else if (ctrlOp == "recent_channel" && !string.IsNullOrEmpty(targetId))
                    {
                        // Stores the current Unix time in seconds for the channel, and a repeated
                        // call only updates the time.
                        ov.recentChannels[targetId] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    }
                    else if (ctrlOp == "fav")
                    {
                        // Any target type other than MOVIE or SERIES, including an empty one,
                        // toggles the channel favorites set.
                        var favSet = targetType == "MOVIE" ? ov.favMovies : (targetType == "SERIES" ? ov.favSeries : ov.favChannels);
                        // Acts as a toggle: Add returns false when the id is already present, and
                        // the id is then removed.
                        if (!favSet.Add(targetId)) favSet.Remove(targetId);
                    }
                    else if (!string.IsNullOrEmpty(targetType) && !string.IsNullOrEmpty(targetId))
                    {
                        // The control record for this type and id pair is found or created. Title
                        // and poster are overwritten only by non-empty values.
                        var mc = ov.mediaControls.FirstOrDefault(c => c.targetType == targetType && c.targetId == targetId);
                        if (mc == null) { mc = new UserMediaControlEntity { playlistId = pl.id, targetType = targetType, targetId = targetId, displayTitle = titleVal, posterUrl = posterVal }; ov.mediaControls.Add(mc); }
                        if (!string.IsNullOrEmpty(titleVal)) mc.displayTitle = titleVal;
                        if (!string.IsNullOrEmpty(posterVal)) mc.posterUrl = posterVal;
                        // pin, lock and hide each flip their own flag. Any other op only creates
                        // the record or refreshes its title and poster.
                        if (ctrlOp == "pin") mc.isPinned = !mc.isPinned;
                        else if (ctrlOp == "lock") mc.isLocked = !mc.isLocked;
                        else if (ctrlOp == "hide") mc.isHidden = !mc.isHidden;
                    }

                    // Every branch above, including ones that changed nothing, ends with a save
                    // and a backup push.
                    _core.SaveState();
                    _core.PushActiveProfileBackupAsync();
                    WriteJson(resp, new { ok = true }); return;

                case "/api/download":
                    if (pl == null) { WriteJson(resp, new { ok = false, message = "No active playlist" }); return; }
                    var dlParams = await ReadBodyDictAsync(req);
                    string dlType = CloudAndIptvManager.Str(dlParams, "targetType");
                    string dlTargetId = CloudAndIptvManager.Str(dlParams, "targetId");
                    string dlTitle = CloudAndIptvManager.Str(dlParams, "title");
                    string dlDirect = CloudAndIptvManager.Str(dlParams, "streamUrl");
                    // The season number defaults to 0, which means all seasons in the SERIES
                    // branch.
                    int dlSeason = CloudAndIptvManager.Int(CloudAndIptvManager.Str(dlParams, "seasonNumber"), 0);
                    // Downloads go to a fixed folder under the user's Downloads directory, created
                    // before any branch runs.
                    string dlRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TiviMates");
                    Directory.CreateDirectory(dlRoot);
                    var dlDB = _core.Sqlite.GetOpened(pl);
                    // downloadCount counts items queued, not items finished, because every copy
                    // runs on a background task after the response.
                    int downloadCount = 0;

                    // A direct absolute stream URL takes priority over every type-based branch
                    // below.
                    if (!string.IsNullOrEmpty(dlDirect) && Uri.TryCreate(dlDirect, UriKind.Absolute, out var dlUri))
                    {
                        string ext = Path.GetExtension(dlUri.AbsolutePath).TrimStart('.');
                        // The extension comes from the URL path and becomes mp4 when it is absent
                        // or longer than 5 characters. A path ending in .m3u8 keeps m3u8, while a
                        // path with no dot gets mp4.
                        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = "mp4";
                        // Episodes are saved under Series and everything else under Movies.
                        string sub = dlType == "EPISODE" ? Path.Combine(dlRoot, "Series") : Path.Combine(dlRoot, "Movies");
                        // The copy runs on a pool thread without being awaited, and any failure is
                        // swallowed.
                        _ = Task.Run(async () => { try { Directory.CreateDirectory(sub); using (var s = await _core.IptvStreamHttp.GetStreamAsync(dlDirect)) using (var f = File.Create(Path.Combine(sub, Path.GetFileNameWithoutExtension(dlTitle) + "." + ext))) await s.CopyToAsync(f); } catch { } });
                        downloadCount = 1;
                    }
                    else if (dlType == "MOVIE" && dlDB != null)
                    {
                        var mv = _core.Sqlite.QueryMoviesByIds(pl, dlDB, ov, new[] { dlTargetId }).FirstOrDefault();
                        // Only a found movie that has a stream URL is queued; otherwise
                        // downloadCount stays 0.
                        if (mv != null && !string.IsNullOrEmpty(mv.streamUrl))
                        {
                            string fileExt = string.IsNullOrEmpty(mv.containerExtension) ? "mp4" : mv.containerExtension;
                            string fileName = SanitizeDownloadComponent(string.IsNullOrEmpty(mv.cleanTitle) ? mv.name : mv.cleanTitle, "Media") + "." + fileExt;
                            _ = Task.Run(async () => { string movDir = Path.Combine(dlRoot, "Movies"); Directory.CreateDirectory(movDir); using (var s = await _core.IptvStreamHttp.GetStreamAsync(mv.streamUrl)) using (var f = File.Create(Path.Combine(movDir, fileName))) await s.CopyToAsync(f); });
                            downloadCount = 1;
                        }
                    }
                    else if (dlType == "VOD_CATEGORY")
                    {
                        // Up to 40 non-adult movies of the category are collected before the task
                        // starts, so downloadCount matches what the task attempts.
                        var catMvs = _core.Sqlite.QueryMovies(pl, ov, dlTargetId, "", "FEATURED", 40).Where(x => !x.isAdult).Take(40).ToList();
                        string catFolder = Path.Combine(dlRoot, "Movies", SanitizeDownloadComponent(dlTitle, "Category"));
                        downloadCount = catMvs.Count;
                        // Movies are downloaded one after another, and a failed item is skipped
                        // while the loop continues.
                        _ = Task.Run(async () => { Directory.CreateDirectory(catFolder); foreach (var m in catMvs) { try { using (var s = await _core.IptvStreamHttp.GetStreamAsync(m.streamUrl)) using (var f = File.Create(Path.Combine(catFolder, SanitizeDownloadComponent(string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle, "Media") + "." + (string.IsNullOrEmpty(m.containerExtension) ? "mp4" : m.containerExtension)))) await s.CopyToAsync(f); } catch { } } });
                    }
                    else if (dlType == "SERIES" && dlDB != null)
                    {
                        var sr = _core.Sqlite.QuerySeriesByIds(pl, dlDB, ov, new[] { dlTargetId }).FirstOrDefault();
                        if (sr != null)
                        {
                            var detail = await _core.FetchSeriesDetailAsync(pl, sr);
                            // A positive season number present in the episode map selects that
                            // season. Otherwise, including an unknown season, all seasons are
                            // flattened in the map's order.
                            var eps = dlSeason > 0 && detail.epMap.TryGetValue(dlSeason, out var sess) ? sess : detail.epMap.Values.SelectMany(l => l).ToList();
                            // At most 60 episodes are queued.
                            eps = eps.Take(60).ToList();
                            downloadCount = eps.Count;
                            string sFolder = Path.Combine(dlRoot, "Series", SanitizeDownloadComponent(string.IsNullOrEmpty(sr.cleanTitle) ? sr.name : sr.cleanTitle, "Media"));
                            // Episode URLs are built from the playlist, the episode id and its
                            // extension, which defaults to mp4. Files are written one by one, and
                            // failures are skipped.
                            _ = Task.Run(async () => { Directory.CreateDirectory(sFolder); foreach (var e in eps) { try { string x = string.IsNullOrEmpty(e.containerExtension) ? "mp4" : e.containerExtension; using (var s = await _core.IptvStreamHttp.GetStreamAsync(PlayerUrlEvaluator.EpisodeStreamUrl(pl, e.id, x))) using (var f = File.Create(Path.Combine(sFolder, SanitizeDownloadComponent(e.title, "Episode") + "." + x))) await s.CopyToAsync(f); } catch { } } });
                        }
                    }
                    else if (dlType == "SERIES_CATEGORY")
                    {
                        // Takes up to 8 non-adult series from the first 10 in the category, and
                        // each queued series contributes one episode.
                        var srs = _core.Sqlite.QuerySeries(pl, ov, dlTargetId, "", "FEATURED", 10).Where(x => !x.isAdult).Take(8).ToList();
                        downloadCount = srs.Count;
                        string scFolder = Path.Combine(dlRoot, "Series", SanitizeDownloadComponent(dlTitle, "SeriesCategory"));
                        // For each series, the lowest-keyed season with any episodes supplies its
                        // first episode, saved in a subfolder for that series.
                        _ = Task.Run(async () => { Directory.CreateDirectory(scFolder); foreach (var sr in srs) { try { var detail = await _core.FetchSeriesDetailAsync(pl, sr); var firstAvail = detail.epMap.OrderBy(k => k.Key).Select(k => k.Value).FirstOrDefault(l => l != null && l.Count > 0); if (firstAvail != null) { var ep = firstAvail.First(); string ext = string.IsNullOrEmpty(ep.containerExtension) ? "mp4" : ep.containerExtension; string folder = Path.Combine(scFolder, SanitizeDownloadComponent(sr.cleanTitle, "Series")); Directory.CreateDirectory(folder); using (var s = await _core.IptvStreamHttp.GetStreamAsync(PlayerUrlEvaluator.EpisodeStreamUrl(pl, ep.id, ext))) using (var f = File.Create(Path.Combine(folder, SanitizeDownloadComponent(ep.title, "Ep") + "." + ext))) await s.CopyToAsync(f); } } catch { } } });
                    }
                    // message carries the queued count, and ok is true only when at least one item
                    // was queued.
                    WriteJson(resp, new { ok = downloadCount > 0, message = downloadCount, directory = dlRoot }); return;

                case "/api/my-downloads":
                    string dlsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TiviMates");
                    // Only these video extensions are listed, compared without regard to case.
                    var validExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".ts", ".m4v", ".mpg", ".mpeg" };
                    var dlFiles = new List<object>();
                    if (Directory.Exists(dlsFolder))
                    {
                        try
                        {
                            // Files are searched recursively and only the 80 most recently written
                            // are returned.
                            foreach (var f in Directory.EnumerateFiles(dlsFolder, "*.*", SearchOption.AllDirectories)
                                .Where(p => validExts.Contains(Path.GetExtension(p))).Select(p => new FileInfo(p)).Where(info => info.Exists)
                                .OrderByDescending(info => info.LastWriteTimeUtc).Take(80).ToList())
                            {
                                // The path relative to the downloads root is what /api/local-file
                                // and /api/delete-download accept back.
                                string rel = f.FullName.Substring(dlsFolder.Length).TrimStart('\\', '/');
                                string relDir = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
                                double mb = f.Length / 1048576.0;
                                // Sizes of 1024 MB or more are shown in GB with two decimals and
                                // smaller ones in whole MB. For example, 1536 MB shows as 1.50 GB
                                // and 700.4 MB as 700 MB.
                                string sizeStr = mb >= 1024 ? $"{mb / 1024:0.00} GB" : $"{mb:0} MB";
                                // The subtitle is the folder path with forward slashes followed by
                                // the size; files at the root show only the size.
                                string subtitle = string.IsNullOrEmpty(relDir) ? sizeStr : relDir + " • " + sizeStr;
                                dlFiles.Add(new { rel = rel, title = Path.GetFileNameWithoutExtension(f.Name), subtitle = subtitle, streamUrl = "/api/local-file?rel=" + Uri.EscapeDataString(rel) });
                            }
                        }
                        catch { }
                    }
                    WriteJson(resp, new { ok = true, files = dlFiles }); return;

                case "/api/delete-download":
                    var deParams = await ReadBodyDictAsync(req);
                    string deRel = CloudAndIptvManager.Str(deParams, "relPath");
                    string deRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TiviMates"));
                    bool deOk = false;
                    if (!string.IsNullOrWhiteSpace(deRel))
                    {
                        // Both the root and the target are made absolute, so any .. segments are
                        // resolved before the prefix check below.
                        string deFull = Path.GetFullPath(Path.Combine(deRoot, deRel));
                        if (deFull.StartsWith(deRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(deFull))
                        {
                            // A failed delete leaves ok false.
                            try { File.Delete(deFull); deOk = true; } catch { }
                        }
                    }
                    WriteJson(resp, new { ok = deOk }); return;

                case "/api/local-file":
                    string lfRel = QueryParam(req, "rel") ?? "";
                    string lfRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TiviMates"));
                    // A blank rel gives an empty path, which the check below answers with 404.
                    string lfPath = string.IsNullOrWhiteSpace(lfRel) ? "" : Path.GetFullPath(Path.Combine(lfRoot, lfRel));
                    if (string.IsNullOrEmpty(lfPath) || !lfPath.StartsWith(lfRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(lfPath))
                    {
                        resp.StatusCode = 404;
                        resp.Close();
                        return;
                    }
                    var lfInfo = new FileInfo(lfPath);
                    long lfLen = lfInfo.Length;
                    string lfExt = lfInfo.Extension.ToLowerInvariant();
                    // Only mkv, webm and ts get their own types; every other extension is labelled
                    // video/mp4.
                    string lfMime = lfExt == ".mkv" ? "video/x-matroska" : (lfExt == ".webm" ? "video/webm" : (lfExt == ".ts" ? "video/mp2t" : "video/mp4"));
                    resp.ContentType = lfMime;
                    resp.Headers["Accept-Ranges"] = "bytes";
                    long lfStart = 0;
                    // Without a Range header the whole file, from 0 to length minus 1, is sent
                    // with status 200.
                    long lfEnd = lfLen - 1;
                    string lfRange = req.Headers["Range"];
                    if (!string.IsNullOrEmpty(lfRange) && lfRange.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] pr = lfRange.Substring(6).Split('-');
                        // bytes=100-199 gives start 100 and end 199, and bytes=100- keeps the end
                        // at the last byte. Both values are clamped to the file and the end never
                        // falls before the start.
                        if (pr.Length >= 1 && long.TryParse(pr[0], out long lfs)) lfStart = Math.Max(0L, Math.Min(lfs, lfLen - 1));
                        if (pr.Length >= 2 && long.TryParse(pr[1], out long lfe)) lfEnd = Math.Max(lfStart, Math.Min(lfe, lfLen - 1));
                        // A suffix range such as bytes=-500 starts 500 bytes before the end, or at
                        // 0 for shorter files, and runs to the last byte.
                        if (pr.Length >= 2 && pr[0].Trim().Length == 0 && long.TryParse(pr[1], out long lfSuffix)) { lfStart = Math.Max(0L, lfLen - lfSuffix); lfEnd = lfLen - 1; }
                        resp.StatusCode = 206;
                        resp.Headers["Content-Range"] = $"bytes {lfStart}-{lfEnd}/{lfLen}";
                    }
                    else resp.StatusCode = 200;
                    // The count includes both ends: start 100 and end 199 give 100 bytes.
                    long lfCount = lfEnd - lfStart + 1;
                    resp.ContentLength64 = lfCount;
                    try
                    {
                        // FileShare.ReadWrite lets other handles keep reading or writing the file
                        // while it is being served.
                        using (var lfFs = new FileStream(lfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            lfFs.Seek(lfStart, SeekOrigin.Begin);
                            byte[] lfBuf = new byte[65536];
                            while (lfCount > 0)
                            {
                                // Reads at most 64 KB at a time and never more than remains, and
                                // cancelling _cts stops both the read and the write.
                                int lfRead = await lfFs.ReadAsync(lfBuf, 0, (int)Math.Min(lfBuf.Length, lfCount), _cts.Token);
                                // A read of zero bytes ends the loop early if the file is shorter
                                // than expected.
                                if (lfRead <= 0) break;
                                await resp.OutputStream.WriteAsync(lfBuf, 0, lfRead, _cts.Token);
                                lfCount -= lfRead;
                            }
                        }
                    }
                    catch { }
                    // Errors while streaming, such as a client disconnect, are swallowed, and
                    // closing the response is still attempted.
                    try { resp.Close(); } catch { }
                    return;

                case "/api/pin":
                    var pinParams = await ReadBodyDictAsync(req);
                    string pinMode = CloudAndIptvManager.Str(pinParams, "mode");
                    string pinVal = CloudAndIptvManager.Str(pinParams, "pin");
                    // verify only compares the supplied pin with the stored one and changes
                    // nothing.
                    if (pinMode == "verify") { WriteJson(resp, new { ok = pinVal == _core.State.settings.parentalPin }); return; }
                    string oldPin = CloudAndIptvManager.Str(pinParams, "oldPin");
                    string newPin = CloudAndIptvManager.Str(pinParams, "newPin");
                    // Changing the PIN requires the current one to match first.
                    if (oldPin != _core.State.settings.parentalPin) { WriteJson(resp, new { ok = false, error = "Current PIN is incorrect." }); return; }
                    // The new PIN must be exactly 4 digits: 0123 is accepted, while 12a4 and 12345
                    // are rejected.
                    if (newPin.Length == 4 && newPin.All(char.IsDigit))
                    {
                        _core.State.settings.parentalPin = newPin;
                        _core.SaveState();
                        _core.PushActiveProfileBackupAsync();
                        WriteJson(resp, new { ok = true }); return;
                    }
                    WriteJson(resp, new { ok = false, error = "Enter a 4-digit PIN." }); return;

                case "/api/weather":
                    // Only the exact value 1 forces a refresh; any other value or none uses the
                    // cache.
                    bool weatherForce = (QueryParam(req, "force") == "1");
                    var weatherData = await FetchLocalWeatherCachedAsync(weatherForce);
                    WriteJson(resp, weatherData); return;

                case "/api/watch-progress":
                    if (pl == null) { WriteJson(resp, new { ok = false }); return; }
                    var wpParams = await ReadBodyDictAsync(req);
                    string wkind = CloudAndIptvManager.Str(wpParams, "kind");
                    long wProgMs = CloudAndIptvManager.Long(wpParams, "progressMs");
                    long wDurMs = CloudAndIptvManager.Long(wpParams, "durationMs");
                    long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Kinds other than MOVIE and EPISODE store nothing but still save state and
                    // return ok.
                    if (wkind == "MOVIE")
                    {
                        string wsId = CloudAndIptvManager.Str(wpParams, "streamId");
                        // A movie's progress is replaced as a whole under its stream id, and an
                        // empty id is ignored.
                        if (!string.IsNullOrEmpty(wsId)) ov.movieWatches[wsId] = new CloudMovieProgress { streamId = wsId, progressMs = wProgMs, durationMs = wDurMs, lastWatchedAt = nowMs };
                    }
                    else if (wkind == "EPISODE")
                    {
                        string wepId = CloudAndIptvManager.Str(wpParams, "episodeId");
                        // Any earlier entry for this episode is removed and the new one inserted
                        // first, so the list holds one entry per episode id with the newest first.
                        ov.episodeWatches.RemoveAll(e => e.episodeId == wepId);
                        ov.episodeWatches.Insert(0, new EpisodeWatchEntity { playlistId = pl.id, seriesId = CloudAndIptvManager.Str(wpParams, "seriesId"), seriesName = CloudAndIptvManager.Str(wpParams, "seriesName"), posterUrl = CloudAndIptvManager.Str(wpParams, "posterUrl"), episodeId = wepId, seasonNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(wpParams, "seasonNumber"), 1), episodeNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(wpParams, "episodeNumber"), 1), title = CloudAndIptvManager.Str(wpParams, "title"), streamUrl = CloudAndIptvManager.Str(wpParams, "streamUrl"), watchProgressMs = wProgMs, watchDurationMs = wDurMs, lastWatchedAt = nowMs });
                    }
                    // Progress is saved, but no backup push is started, unlike the settings and
                    // control cases.
                    _core.SaveState();
                    WriteJson(resp, new { ok = true }); return;

                case "/api/update-check":
                    // Endpoints are tried in order. The first that answers with parseable data is
                    // used, and any exception moves on to the next.
                    foreach (string endpoint in _core.CloudEndpoints())
                    {
                        try
                        {
                            string json = await _core.ApiHttp.GetStringAsync($"{endpoint}/api/v2/update/latest");
                            var dict = NewJson().DeserializeObject(json) as Dictionary<string, object>;
                            int vCode = CloudAndIptvManager.Int(CloudAndIptvManager.Str(dict, "windowsVersionCode", "versionCode"), 0);
                            string vName = CloudAndIptvManager.Str(dict, "windowsVersionName", "versionName");
                            string downloadUrl = CloudAndIptvManager.Str(dict, "windowsSetupUrl");
                            // Without a setup URL in the response, a download path on the same
                            // endpoint is used.
                            if (string.IsNullOrEmpty(downloadUrl)) downloadUrl = endpoint + "/download/LantaVan-Windows-Setup.exe";
                            // An equal version code counts as up to date.
                            WriteJson(resp, new { upToDate = vCode <= CloudAndIptvManager.AppVersionCode, latestCode = vCode, latestVersion = vName, downloadUrl = downloadUrl });
                            return;
                        }
                        catch { }
                    }
                    // When every endpoint fails, the app reports itself as up to date with its own
                    // version name.
                    WriteJson(resp, new { upToDate = true, latestVersion = CloudAndIptvManager.AppVersionName });
                    return;

                case "/api/open-browser":
                    var brParams = await ReadBodyDictAsync(req);
                    string brUrl = CloudAndIptvManager.Str(brParams, "url");
                    // Only http and https URLs are handed to the shell, and every other value is
                    // ignored while ok=true is still returned.
                    if (brUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || brUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) try { Process.Start(new ProcessStartInfo { FileName = brUrl, UseShellExecute = true }); } catch { }
                    WriteJson(resp, new { ok = true }); return;

                case "/api/open-vlc": {
                    var vcParams = await ReadBodyDictAsync(req);
                    string vUrl = CloudAndIptvManager.Str(vcParams, "url");
                    string vlcExe = FindVlcPath();
                    // The URL must be absolute http or https and must not start with a dash, so it
                    // cannot be read as a command-line option.
                    if (!string.IsNullOrEmpty(vUrl) && !vUrl.StartsWith("-") && Uri.TryCreate(vUrl, UriKind.Absolute, out Uri vUri) && (vUri.Scheme == Uri.UriSchemeHttp || vUri.Scheme == Uri.UriSchemeHttps)) {
                        try {
                            if (!string.IsNullOrEmpty(vlcExe)) {
                                // Quotes and backslashes are stripped from the language settings
                                // before they are placed inside quoted arguments.
                                string audioLang = (_core.State.settings.defaultAudioLanguage ?? "").Replace("\"", "").Replace("\\", "");
                                string subLang = (_core.State.settings.defaultSubtitleLanguage ?? "").Replace("\"", "").Replace("\\", "");
                                string langOpts = "";
                                // auto adds no language option, and off also suppresses the
                                // subtitle option.
                                if (!string.IsNullOrEmpty(audioLang) && audioLang != "auto") langOpts += " --audio-language=\"" + audioLang + "\"";
                                if (!string.IsNullOrEmpty(subLang) && subLang != "auto" && subLang != "off") langOpts += " --sub-language=\"" + subLang + "\"";
                                var psi = new ProcessStartInfo();
                                psi.FileName = vlcExe;
                                // Quotes in the URL become %22 so that the URL stays a single
                                // quoted argument.
                                psi.Arguments = "--http-user-agent=\"" + CloudAndIptvManager.DefaultIptvUserAgent + "\"" + langOpts + " \"" + vUrl.Replace("\"", "%22") + "\"";
                                psi.UseShellExecute = false;
                                Process.Start(psi);
                            } else if (vUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || vUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                                Process.Start(new ProcessStartInfo { FileName = vUrl, UseShellExecute = true });
                            }
                        } catch { }
                    }
                    WriteJson(resp, new { ok = true }); return;
                }

                case "/api/window/fullscreen":
                    var fsParams = await ReadBodyDictAsync(req);
                    // A missing fullscreen key means false.
                    bool fsState = fsParams.ContainsKey("fullscreen") && Convert.ToBoolean(fsParams["fullscreen"]);
                    FullscreenRequested?.Invoke(fsState);
                    WriteJson(resp, new { ok = true }); return;

                case "/api/multiview":
                    // A POST changes the slots first; any method then returns the current slot
                    // contents.
                    if (req.HttpMethod == "POST")
                    {
                        var mvParams = await ReadBodyDictAsync(req);
                        string mvOp = CloudAndIptvManager.Str(mvParams, "op");
                        if (mvOp == "clear_all") _core.State.multiViewSlots.Clear();
                        else
                        {
                            int mvSlot = CloudAndIptvManager.Int(CloudAndIptvManager.Str(mvParams, "slotIndex"), 0);
                            // The slot is emptied first, so setting a slot replaces its channel
                            // instead of adding a second entry.
                            _core.State.multiViewSlots.RemoveAll(s => s.slotIndex == mvSlot);
                            if (mvOp != "clear")
                            {
                                long mvPlId = CloudAndIptvManager.Long(mvParams, "playlistId");
                                // Without a positive playlistId the active playlist is used. A
                                // slot is stored only with a stream id and a positive playlist id,
                                // and clear leaves the slot empty.
                                if (mvPlId <= 0 && pl != null) mvPlId = pl.id;
                                string mvStreamId = CloudAndIptvManager.Str(mvParams, "streamId");
                                if (!string.IsNullOrEmpty(mvStreamId) && mvPlId > 0) _core.State.multiViewSlots.Add(new MultiViewSlotRef { slotIndex = mvSlot, playlistId = mvPlId, streamId = mvStreamId });
                            }
                        }
                        _core.SaveState();
                    }
                    // Exactly four slots, 0 to 3, are returned. Entries stored with other indexes
                    // are ignored, and empty or unresolvable slots stay null.
                    var mvResults = new object[4];
                    for (int i = 0; i < 4; i++)
                    {
                        var sRef = _core.State.multiViewSlots.FirstOrDefault(s => s.slotIndex == i);
                        if (sRef != null)
                        {
                            // A slot whose playlist no longer exists is looked up in the active
                            // playlist instead.
                            var targetPlForSlot = _core.State.playlists.FirstOrDefault(pz => pz.id == sRef.playlistId) ?? pl;
                            if (targetPlForSlot != null)
                            {
                                var tdb = _core.Sqlite.GetOpened(targetPlForSlot);
                                var tov = _core.GetOverlay(targetPlForSlot.id);
                                var lch = tdb != null ? _core.Sqlite.QueryLiveByIds(targetPlForSlot, tdb, tov, new[] { sRef.streamId }).FirstOrDefault() : null;
                                if (lch != null) mvResults[i] = lch;
                            }
                        }
                    }
                    WriteJson(resp, new { slots = mvResults }); return;

                case "/api/sport-match-channels":
                    if (pl == null) { WriteJson(resp, new { channels = new object[0] }); return; }
                    var matchParams = await ReadBodyDictAsync(req);
                    string fhome = CloudAndIptvManager.Str(matchParams, "home");
                    string faway = CloudAndIptvManager.Str(matchParams, "away");
                    string fhomeFull = CloudAndIptvManager.Str(matchParams, "homeFull");
                    string fawayFull = CloudAndIptvManager.Str(matchParams, "awayFull");
                    string fsport = CloudAndIptvManager.Str(matchParams, "sport");
                    string fcompetition = CloudAndIptvManager.Str(matchParams, "competition");
                    string fverifiedProgram = CloudAndIptvManager.Str(matchParams, "verifiedProgram");
                    // isLive counts only when the body has the key and it converts to true.
                    bool fIsLive = matchParams != null && matchParams.TryGetValue("isLive", out object liveObj) && Convert.ToBoolean(liveObj);
                    if (matchParams != null && matchParams.TryGetValue("eventChannels", out object eventChObj))
                    {
                        var eventChEnum = eventChObj as System.Collections.IEnumerable;
                        // Strings are excluded because a string is itself enumerable and would be
                        // walked character by character.
                        if (eventChEnum != null && !(eventChObj is string))
                        {
                            var eventMatches = new List<object>();
                            // Hidden and locked ids from the overlay are compared without regard
                            // to case and excluded from the results.
                            var hiddenIds = new HashSet<string>(ov.mediaControls.Where(c => c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
                            var lockedIds = new HashSet<string>(ov.mediaControls.Where(c => c.isLocked).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
                            var favIds = ov.favChannels ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            string pBase = (pl.serverUrl ?? "").TrimEnd('/');
                            string pUser = Uri.EscapeDataString(pl.username ?? "");
                            string pPass = Uri.EscapeDataString(pl.password ?? "");
                            string sFmt = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
                            // The primary format defaults to ts. The fallback is ts when the
                            // primary is m3u8, and m3u8 otherwise.
                            string sFallback = sFmt == "m3u8" ? "ts" : "m3u8";
                            var seenEventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var itemObj in eventChEnum)
                            {
                                var item = itemObj as Dictionary<string, object>;
                                if (item == null) continue;
                                string sId = CloudAndIptvManager.Str(item, "streamId");
                                string sName = CloudAndIptvManager.Str(item, "name");
                                if (string.IsNullOrWhiteSpace(sId) || string.IsNullOrWhiteSpace(sName)) continue;
                                // Only the first item with a given stream id is kept, compared
                                // without regard to case.
                                if (!seenEventIds.Add(sId)) continue;
                                if (hiddenIds.Contains(sId) || lockedIds.Contains(sId)) continue;

                                string catName = CloudAndIptvManager.Str(item, "categoryName");
                                string epgChId = CloudAndIptvManager.Str(item, "epgId");
                                string logUrl = CloudAndIptvManager.Str(item, "logo");
                                string qual = CloudAndIptvManager.Str(item, "quality");
                                string badg = CloudAndIptvManager.Str(item, "badge");
                                // A missing badge depends on isLive.
                                if (string.IsNullOrWhiteSpace(badg)) badg = fIsLive ? "VERIFIED LIVE" : "OFFICIAL TV";
                                string eventSource = CloudAndIptvManager.Str(item, "source");
                                string progTitle = CloudAndIptvManager.Str(item, "programTitle");
                                // The program title falls back to the verified program and then to
                                // home vs away.
                                if (string.IsNullOrWhiteSpace(progTitle)) progTitle = !string.IsNullOrWhiteSpace(fverifiedProgram) ? fverifiedProgram : fhome + " vs " + faway;

                                var eventChannel = new LiveChannelEntity {
                                    uid = pl.id + "_live_" + sId,
                                    playlistId = pl.id,
                                    streamId = sId,
                                    name = sName,
                                    logoUrl = logUrl,
                                    categoryName = catName,
                                    epgChannelId = epgChId,
                                    streamUrl = (!string.IsNullOrEmpty(pBase) && !string.IsNullOrEmpty(pl.username)) ? pBase + "/live/" + pUser + "/" + pPass + "/" + sId + "." + sFmt : "",
                                    fallbackHlsUrl = (!string.IsNullOrEmpty(pBase) && !string.IsNullOrEmpty(pl.username)) ? pBase + "/live/" + pUser + "/" + pPass + "/" + sId + "." + sFallback : "",
                                    isFavorite = favIds.Contains(sId)
                                };
                                // Items without a buildable stream URL are dropped and do not
                                // count toward the limit of 10.
                                if (!string.IsNullOrEmpty(eventChannel.streamUrl))
                                {
                                    var metaParts = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(qual)) metaParts.Add(qual);
                                    if (!string.IsNullOrWhiteSpace(eventSource)) metaParts.Add(eventSource);
                                    if (!string.IsNullOrWhiteSpace(catName)) metaParts.Add(catName);
                                    // Event channels carry a fixed score of 950, and the meta
                                    // parts are joined only when non-blank.
                                    eventMatches.Add(new { channel = eventChannel, badge = badg, programTitle = progTitle, meta = string.Join(" • ", metaParts), score = 950 });
                                    if (eventMatches.Count >= 10) break;
                                }
                            }
                            // An empty event list is still returned when the playlist has a server
                            // code or custom turbo key. Otherwise it falls through to the catalog
                            // search below.
                            if (eventMatches.Count > 0 || !string.IsNullOrWhiteSpace(pl.serverCode) || !string.IsNullOrWhiteSpace(pl.customTurboKey))
                            {
                                WriteJson(resp, new { channels = eventMatches }); return;
                            }
                        }
                    }
                    var fbroadcasts = GetStringListFromPayload(matchParams, "broadcasts");
                    var fknownChannels = GetStringListFromPayload(matchParams, "knownChannels");
                    var fverified = GetStringListFromPayload(matchParams, "verifiedEpgIds");
                    // The fallback searches the local catalog with team names, sport, competition,
                    // broadcaster and EPG hints, returning at most 10 channels.
                    var fchans = _core.Sqlite.FindChannelsForSportMatch(pl, ov, fhome, faway, fsport, fcompetition, fbroadcasts, fknownChannels, 10, fhomeFull, fawayFull, fverified, fverifiedProgram, fIsLive);
                    WriteJson(resp, new { channels = fchans }); return;

                case "/api/news-article":
                    string artUrl = QueryParam(req, "url");
                    // A blank url returns the error payload without contacting any relay.
                    if (string.IsNullOrWhiteSpace(artUrl)) { WriteJson(resp, new { error = "error", articles = new string[0] }); return; }
                    string[] relaysArt = new[] { "https://api.media-service.example", "https://relay.media-service.example" };
                    // Relays are tried in order with a 10-second timeout each. The first
                    // successful body is passed through unchanged as UTF-8 JSON.
                    foreach (string relay in relaysArt)
                    {
                        try
                        {
                            using (var artCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                            using (var resArt = await _streamHttp.GetAsync(relay + "/api/v2/home/news-article?url=" + Uri.EscapeDataString(artUrl), artCts.Token))
                            {
                                if (resArt.IsSuccessStatusCode)
                                {
                                    string artRes = await resArt.Content.ReadAsStringAsync();
                                    byte[] artBytes = Encoding.UTF8.GetBytes(artRes);
                                    resp.StatusCode = 200; resp.ContentType = "application/json; charset=utf-8"; resp.ContentLength64 = artBytes.Length;
                                    await resp.OutputStream.WriteAsync(artBytes, 0, artBytes.Length); resp.Close();
                                    return;
                                }
                            }
                        }
                        catch { }
                    }
                    // The error payload is sent only after every relay has failed or thrown.
                    WriteJson(resp, new { error = "error", articles = new string[0] }); return;

                case "/api/player/abort":
                    string abortSlot = QueryParam(req, "slot");
                    // The slot value is passed on as given, possibly null, and ok is always
                    // returned.
                    AbortSlotStream(abortSlot);
                    WriteJson(resp, new { ok = true }); return;

                case "/api/native-player":
                    var npParams = await ReadBodyDictAsync(req);
                    string npOp = CloudAndIptvManager.Str(npParams, "op");
                    string npUrl = CloudAndIptvManager.Str(npParams, "url");
                    string npTitle = CloudAndIptvManager.Str(npParams, "title");
                    string npSub = CloudAndIptvManager.Str(npParams, "subtitle");
                    bool npIsLive = npParams.ContainsKey("isLive") && Convert.ToBoolean(npParams["isLive"]);
                    long npStartMs = CloudAndIptvManager.Long(npParams, "startMs");

                    string mappedUrl = npUrl;
                    // Paths starting with a slash are resolved against this server's base URL.
                    if (!string.IsNullOrEmpty(npUrl) && npUrl.StartsWith("/")) {
                        mappedUrl = BaseUrl + npUrl;
                    } else if (!string.IsNullOrEmpty(npUrl) && npUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !npUrl.StartsWith("http://127.0.0.1:")) {
                        // Remote streams go through the local proxy
                        bool isM3U8 = npUrl.IndexOf(".m3u8", StringComparison.OrdinalIgnoreCase) >= 0;
                        mappedUrl = BaseUrl + (isM3U8 ? "/proxy/hls" : "/proxy/stream") + "?url=" + Uri.EscapeDataString(npUrl) + "&ua=" + CloudAndIptvManager.DefaultIptvUserAgent;
                    }

                    // The player request is raised as an event with the mapped URL, and ok is
                    // returned whether or not anything handles it.
                    NativePlayerRequested?.Invoke(npOp, mappedUrl, npTitle, npSub, npIsLive, npStartMs);
                    WriteJson(resp, new { ok = true }); return;

                default:
                    // Unknown paths get a bare 404 with no body.
                    resp.StatusCode = 404;
                    resp.Close();
                    break;
            }
        }
    }
}

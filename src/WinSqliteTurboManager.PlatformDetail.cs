/*
 * Builds the detail view for one media platform in an opened playlist. It finds the platform
 * summary, splits the platform's category links into movie, series and live kinds, and settles on
 * a tab and a genre. Only the selected tab loads item rows from the SQLite catalogue, gives each
 * item genre roles, counts those roles into a genre list, filters by the chosen genre and sorts.
 * Tabs that are not selected build their genre lists from the stored per-link item counts. Native
 * statements run under the opened database's QueryLock and are finalized in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTia
{
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Returns an empty DTO when the playlist is not opened, when platformId is blank, or when
        /// no platform has that exact id. The limit caps the item list of the selected tab, and a
        /// sort value other than the three known keys keeps the query order.
        /// </summary>
        public MediaPlatformDetailDto QueryMediaPlatformDetail(PlaylistEntity pl, PlaylistUserOverlay overlay, string platformId,
            string tab, string genre, string sort = "FEATURED", int limit = 240)
        {
            var detail = new MediaPlatformDetailDto();
            var opened = GetOpened(pl);
            if (opened == null || string.IsNullOrWhiteSpace(platformId)) return detail;

            // The platform is matched by exact, case-sensitive id against the summaries
            // QueryMediaPlatforms builds for this playlist and overlay.
            var platforms = QueryMediaPlatforms(pl, overlay);
            var plat = platforms.FirstOrDefault(p => p.platformId == platformId);
            if (plat == null) return detail;
            detail.platform = plat;

            // Only this platform's categories.
            var all = LoadTrimmedPlatformLinks(pl, opened, overlay).Where(l => l.PlatformId == platformId).ToList();
            // Kind values are compared case-sensitively, so a link is counted only if its Kind is
            // exactly VOD, SERIES or LIVE.
            var movieCats = all.Where(l => l.Kind == "VOD").ToList();
            var seriesCats = all.Where(l => l.Kind == "SERIES").ToList();
            var liveCats = all.Where(l => l.Kind == "LIVE").ToList();

            // An unknown or null tab falls back to the first kind that has items. For example, tab
            // "foo" with movieCount 0 and seriesCount 3 gives SERIES, and if both counts are 0 it
            // gives LIVE; "movies" is upper-cased to MOVIES.
            var selTab = (tab ?? "").Trim().ToUpperInvariant();
            if (selTab != "MOVIES" && selTab != "SERIES" && selTab != "LIVE")
                selTab = plat.movieCount > 0 ? "MOVIES" : plat.seriesCount > 0 ? "SERIES" : "LIVE";
            detail.selectedTab = selTab;

            // A null or blank genre means no genre filter, which is stored as ALL.
            var selGenre = string.IsNullOrWhiteSpace(genre) ? "ALL" : genre.Trim();
            detail.selectedGenre = selGenre;

            // Only controls with isHidden set go into these sets, and ids match
            // case-insensitively.
            var hiddenMovies = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "MOVIE" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var hiddenSeries = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "SERIES" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var hiddenLive = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            // The full movie path needs both movie categories and the MOVIES tab; otherwise the
            // else branch builds the genre list alone.
            if (movieCats.Count > 0 && selTab == "MOVIES")
            {
                // Category ids are deduplicated case-insensitively, and the first link's GenreName
                // is kept for each id.
                var catMap = movieCats.GroupBy(l => l.CategoryId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().GenreName, StringComparer.OrdinalIgnoreCase);
                // At most 120 categories are bound as query parameters; movies in the rest are not
                // loaded.
                var catIds = catMap.Keys.Take(120).ToList();
                var inClause = string.Join(",", catIds.Select(_ => "?"));
                var sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                          "FROM vod_movies WHERE categoryId IN (" + inClause + ") ORDER BY addedAt DESC, rating10 DESC, rowid DESC LIMIT 2400";
                var movies = RunVodQuery(pl, opened, overlay, sql, catIds, null, hiddenMovies, 2400, true);

                var movieGenreMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Records a role at most once per stream, so genreCounts holds the number of
                // distinct streams per role. Adding "Top Rated" twice for stream 42 raises that
                // count by 1, and a blank id or name is ignored.
                Action<string, string> addMovieRole = (sid, name) =>
                {
                    if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(name)) return;
                    HashSet<string> set;
                    if (!movieGenreMap.TryGetValue(sid, out set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); movieGenreMap[sid] = set; }
                    if (set.Add(name)) { genreCounts.TryGetValue(name, out var c); genreCounts[name] = c + 1; }
                };
                // The "Featured Movies" category genre becomes a role only when the platform's
                // categories span more than one genre name.
                var hasMultiGenre = catMap.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                foreach (var m0 in movies)
                {
                    if (catMap.TryGetValue(m0.categoryId ?? "", out var rawGenre) &&
                        (hasMultiGenre || rawGenre != "Featured Movies"))
                        addMovieRole(m0.streamId, rawGenre);
                    var hay = (m0.name ?? "") + " " + (m0.cleanTitle ?? "");
                    // The first platform genre pattern is tested against the name plus the clean
                    // title to assign the "4K UHD" role.
                    if (PlatformGenrePatterns[0].Item2.IsMatch(hay)) addMovieRole(m0.streamId, "4K UHD");
                    if (m0.rating >= 7.2) addMovieRole(m0.streamId, "Top Rated");
                    // A year of 2024 or later gives New Releases, and a year from 1 to 2005 gives
                    // Classics. A year of 2010, 0 or unparseable text adds neither.
                    if (int.TryParse(m0.year, out var y))
                    {
                        if (y >= 2024) addMovieRole(m0.streamId, "New Releases");
                        else if (y > 0 && y <= 2005) addMovieRole(m0.streamId, "Classics");
                    }
                    if (ArabicCharRx.IsMatch(hay)) addMovieRole(m0.streamId, "Arabic");
                }
                // Supplemental: other VOD categories holding the same titles.
                if (movies.Count > 0 && genreCounts.Count < 8)
                {
                    // This pass runs only when fewer than 8 distinct roles were found. It groups
                    // the first 700 movies by clean title case-insensitively, skips titles under 3
                    // characters, and lets several stream ids share one title.
                    var queryTitles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var m0 in movies.Take(700))
                    {
                        var ct = (m0.cleanTitle ?? "").Trim();
                        if (ct.Length < 3) continue;
                        if (!queryTitles.TryGetValue(ct, out var ids))
                        {
                            ids = new List<string>();
                            queryTitles[ct] = ids;
                        }
                        ids.Add(m0.streamId);
                    }
                    // Categories already on this platform are excluded, so this pass only brings
                    // in roles from other categories.
                    var known = new HashSet<string>(catIds, StringComparer.OrdinalIgnoreCase);
                    // Up to 450 titles are queried in chunks of 150. For example, 320 titles run
                    // at offsets 0, 150 and 300, with chunks of 150, 150 and 20.
                    var allTitles = queryTitles.Keys.Take(450).ToList();
                    if (allTitles.Count > 0)
                    {
                        // The lock is held across all chunks, so each prepare, bind, step and
                        // finalize sequence runs without other queries on the handle in between.
                        lock (opened.QueryLock)
                        {
                            for (int off = 0; off < allTitles.Count; off += 150)
                            {
                                var chunk = allTitles.Skip(off).Take(150).ToList();
                                var clause = string.Join(",", chunk.Select(_ => "?"));
                                var sql2 = "SELECT cleanTitle, categoryId FROM vod_movies WHERE cleanTitle IN (" + clause + ") COLLATE NOCASE";
                                var s2 = NativeSqlite.Prepare(opened.DbHandle, sql2);
                                // If a chunk fails to prepare, it is skipped and the remaining
                                // chunks still run.
                                if (s2 == IntPtr.Zero) continue;
                                try
                                {
                                    for (int i = 0; i < chunk.Count; i++) NativeSqlite.BindText(s2, i + 1, chunk[i]);
                                    while (NativeSqlite.sqlite3_step(s2) == NativeSqlite.SQLITE_ROW)
                                    {
                                        var title = NativeSqlite.ColString(s2, 0);
                                        var catId = NativeSqlite.ColString(s2, 1);
                                        if (known.Contains(catId)) continue;
                                        // Category ids with no entry in VodCatNames are skipped,
                                        // and so is any category that classifies as "Featured
                                        // Movies".
                                        if (!opened.VodCatNames.TryGetValue(catId, out var catName)) continue;
                                        var role = ClassifyPlatformGenre(catName, "VOD");
                                        if (role == "Featured Movies") continue;
                                        // A title returned by the database may differ in case from
                                        // the requested one; queryTitles ignores case, so it still
                                        // finds every stream id for that title.
                                        if (queryTitles.TryGetValue(title, out var sids))
                                            foreach (var sid in sids) addMovieRole(sid, role);
                                    }
                                }
                                finally { NativeSqlite.sqlite3_finalize(s2); }
                            }
                        }
                    }
                }

                // The ALL count is the number of movies loaded (at most 2400), not the platform's
                // stored movieCount.
                detail.movieGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = movies.Count });
                // Genres are ordered by count from highest to lowest, and ties are broken by name.
                foreach (var kv in genreCounts.Where(kv => kv.Value >= 1).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                    detail.movieGenres.Add(new MediaPlatformGenreDto { id = kv.Key, name = kv.Key, count = kv.Value });

                // A movie passes a genre filter only if it has at least one role. It then matches
                // when its role set holds the genre or when classifying its name yields that
                // genre, ignoring case.
                IEnumerable<VodMovieEntity> fmovies = selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                    ? movies
                    : movies.Where(m0 => movieGenreMap.TryGetValue(m0.streamId, out var ms) &&
                        (ms.Contains(selGenre) || string.Equals(ClassifyPlatformGenre(m0.name, "VOD"), selGenre, StringComparison.OrdinalIgnoreCase)));
                // Sort keys are matched case-sensitively. NEWEST treats an unparseable year as 0,
                // so those movies come last, and A_TO_Z uses the clean title when it has one and
                // the name otherwise.
                fmovies = sort switch
                {
                    "TOP_RATED" => fmovies.OrderByDescending(m0 => m0.rating).ThenByDescending(m0 => m0.addedAt),
                    "NEWEST" => fmovies.OrderByDescending(m0 => { int.TryParse(m0.year, out var yy); return yy; }).ThenByDescending(m0 => m0.addedAt),
                    "A_TO_Z" => fmovies.OrderBy(m0 => string.IsNullOrEmpty(m0.cleanTitle) ? m0.name : m0.cleanTitle),
                    _ => fmovies,
                };
                // The limit is applied after filtering and sorting.
                detail.movies = fmovies.Take(limit).ToList();
            }
            else if (movieCats.Count > 0)
            {
                // With another tab selected, genre counts are sums of the stored link ItemCounts,
                // and ALL uses the platform's movieCount. A "Featured Movies" group is dropped
                // only when it is the sole genre name.
                detail.movieGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = plat.movieCount });
                foreach (var g in movieCats.GroupBy(l => l.GenreName, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(y => y.ItemCount)))
                    if (g.Key != "Featured Movies" || movieCats.Select(l => l.GenreName).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                        detail.movieGenres.Add(new MediaPlatformGenreDto { id = g.Key, name = g.Key, count = g.Sum(y => y.ItemCount) });
            }

            // The series path mirrors the movie path, but the query is ordered by lastModified and
            // it has no title-based supplemental pass.
            if (seriesCats.Count > 0 && selTab == "SERIES")
            {
                var catMap = seriesCats.GroupBy(l => l.CategoryId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().GenreName, StringComparer.OrdinalIgnoreCase);
                var catIds = catMap.Keys.Take(120).ToList();
                var inClause = string.Join(",", catIds.Select(_ => "?"));
                var sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                          "FROM tv_series WHERE categoryId IN (" + inClause + ") ORDER BY lastModified DESC, rating10 DESC, rowid DESC LIMIT 2400";
                var seriesList = RunSeriesQuery(pl, opened, overlay, sql, catIds, null, hiddenSeries, 2400, true);

                var serGenreMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                Action<string, string> addSeriesRole = (sid, name) =>
                {
                    if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(name)) return;
                    HashSet<string> set;
                    if (!serGenreMap.TryGetValue(sid, out set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); serGenreMap[sid] = set; }
                    if (set.Add(name)) { genreCounts.TryGetValue(name, out var c); genreCounts[name] = c + 1; }
                };
                var hasMultiSerGenre = catMap.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                foreach (var s0 in seriesList)
                {
                    // The free-text genres field is split on comma, slash, pipe, bullet and
                    // semicolon. Each token is normalized, and tokens that normalize to empty are
                    // dropped.
                    if (!string.IsNullOrWhiteSpace(s0.genres))
                        foreach (var part in s0.genres.Split(new[] { ',', '/', '|', '•', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var tok = NormalizeSeriesGenreToken(part);
                            if (!string.IsNullOrEmpty(tok)) addSeriesRole(s0.seriesId, tok);
                        }
                    // As with movies, the "Featured Series" category genre counts as a role only
                    // when the categories hold more than one genre name.
                    if (catMap.TryGetValue(s0.categoryId ?? "", out var rawCat) &&
                        (hasMultiSerGenre || rawCat != "Featured Series"))
                        addSeriesRole(s0.seriesId, rawCat);
                }

                // The ALL count is the number of series loaded, and the sort rules match the movie
                // sort, using lastModified in place of addedAt.
                detail.seriesGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = seriesList.Count });
                foreach (var kv in genreCounts.Where(kv => kv.Value >= 1).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                    detail.seriesGenres.Add(new MediaPlatformGenreDto { id = kv.Key, name = kv.Key, count = kv.Value });

                IEnumerable<SeriesEntity> fseries = selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                    ? seriesList
                    : seriesList.Where(s0 => serGenreMap.TryGetValue(s0.seriesId, out var ss) &&
                        (ss.Contains(selGenre) || string.Equals(ClassifyPlatformGenre(s0.name, "SERIES"), selGenre, StringComparison.OrdinalIgnoreCase)));
                fseries = sort switch
                {
                    "TOP_RATED" => fseries.OrderByDescending(s0 => s0.rating).ThenByDescending(s0 => s0.lastModified),
                    "NEWEST" => fseries.OrderByDescending(s0 => { int.TryParse(s0.year, out var yy); return yy; }).ThenByDescending(s0 => s0.lastModified),
                    "A_TO_Z" => fseries.OrderBy(s0 => string.IsNullOrEmpty(s0.cleanTitle) ? s0.name : s0.cleanTitle),
                    _ => fseries,
                };
                detail.series = fseries.Take(limit).ToList();
            }
            else if (seriesCats.Count > 0)
            {
                // With another tab selected, the series genre list comes from stored ItemCount
                // sums, with the same rule for a lone "Featured Series" group.
                detail.seriesGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = plat.seriesCount });
                foreach (var g in seriesCats.GroupBy(l => l.GenreName, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(y => y.ItemCount)))
                    if (g.Key != "Featured Series" || seriesCats.Select(l => l.GenreName).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                        detail.seriesGenres.Add(new MediaPlatformGenreDto { id = g.Key, name = g.Key, count = g.Sum(y => y.ItemCount) });
            }

            // The live genre list is built whenever live categories exist, whatever tab is
            // selected. Links are grouped by raw category name, and each entry's id is the first
            // category id in its group.
            if (liveCats.Count > 0)
            {
                detail.liveGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Channels", count = plat.liveCount });
                foreach (var g in liveCats.GroupBy(l => l.RawName, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(y => y.ItemCount)))
                    detail.liveGenres.Add(new MediaPlatformGenreDto { id = g.First().CategoryId, name = g.Key, count = g.Sum(y => y.ItemCount) });

                if (selTab == "LIVE")
                {
                    // ALL targets up to 80 distinct categories. A named genre targets categories
                    // whose raw name matches it, ignoring case, and takes up to 40 of them.
                    var targetCats = selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                        ? liveCats.Select(l => l.CategoryId).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList()
                        : liveCats.Where(l => l.RawName.Equals(selGenre, StringComparison.OrdinalIgnoreCase)).Select(l => l.CategoryId)
                            .Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
                    if (targetCats.Count > 0)
                    {
                        // The URL parts are built once for all channels, with escaped credentials.
                        // For example, streamFormat " M3U8" gives extension ".m3u8" and alternate
                        // ".ts", and a blank format gives ".ts" with alternate ".m3u8".
                        var baseUrl = (pl.serverUrl ?? "").TrimEnd('/');
                        var user = Uri.EscapeDataString(pl.username ?? "");
                        var pass = Uri.EscapeDataString(pl.password ?? "");
                        var liveExt = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
                        var liveBase = baseUrl + "/live/" + user + "/" + pass + "/";
                        var liveExtStr = "." + liveExt;
                        var altExt = liveExt == "m3u8" ? ".ts" : ".m3u8";
                        var lockedCats = GetLockedCategoryIds(opened, "LIVE", overlay);
                        // This map keeps the first control per channel id, whether or not it is
                        // hidden, and goes to BuildLiveEntity.
                        var controlMap = overlay.mediaControls
                            .Where(c => c.targetType == "LIVE_CHANNEL")
                            .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                        var catInClause = string.Join(",", targetCats.Select(_ => "?"));
                        var liveColSql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                                         "FROM live_channels WHERE categoryId IN (" + catInClause + ") ORDER BY num ASC, rowid ASC LIMIT ?";
                        var list = new List<LiveChannelEntity>();
                        lock (opened.QueryLock)
                        {
                            var ls = NativeSqlite.Prepare(opened.DbHandle, liveColSql);
                            if (ls != IntPtr.Zero)
                            {
                                try
                                {
                                    for (int i = 0; i < targetCats.Count; i++) NativeSqlite.BindText(ls, i + 1, targetCats[i]);
                                    // The row limit is bound after the category ids; with 3
                                    // categories it binds at parameter index 4.
                                    NativeSqlite.sqlite3_bind_int64(ls, targetCats.Count + 1, limit);
                                    while (NativeSqlite.sqlite3_step(ls) == NativeSqlite.SQLITE_ROW)
                                    {
                                        var sid = NativeSqlite.ColString(ls, 0);
                                        // Hidden and locked channels are skipped after the SQL
                                        // LIMIT applies, so the list can come back shorter than
                                        // the limit.
                                        if (string.IsNullOrEmpty(sid) || hiddenLive.Contains(sid)) continue;
                                        var ch = BuildLiveEntity(opened, pl.id, ls, baseUrl, user, pass, liveBase, liveExtStr, altExt, overlay, controlMap, lockedCats);
                                        if (ch.isLocked) continue;
                                        list.Add(ch);
                                    }
                                }
                                finally { NativeSqlite.sqlite3_finalize(ls); }
                            }
                        }
                        // Now/next EPG data is attached after the lock is released. It uses the
                        // EPG handle when one exists and the catalogue handle otherwise.
                        AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, list);
                        detail.liveChannels = list;
                    }
                }
            }

            return detail;
        }
    }
}

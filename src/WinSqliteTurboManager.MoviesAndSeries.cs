/*
 * Builds filtered, sorted lists of movies and series from the playlist's opened SQLite catalog,
 * merged with the user's overlay of favourites, watch progress, enrichment and per-item controls.
 * Each public query picks the SQL text and its bind values from the category and search text. It
 * then hands both to a row reader that applies allowed-category and hidden filters, derives stream
 * URLs and lock state, and stops at the caller's limit. Favourites and continue-watching go
 * through the by-ID helpers instead of category SQL. Any requested sort is applied in memory,
 * after the limit has already been reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace RendaTia
{
    /// <summary>Movie and series queries against the on-device SQLite catalog</summary>
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Category ids FAVORITES, CONTINUE and RECENTLY_ADDED are reserved; null, empty and ALL
        /// all mean the whole catalog; any other value is treated as a real category id. Sorting
        /// happens last and reorders only the rows already fetched, so it never pulls in rows
        /// beyond limit.
        /// </summary>
        public List<VodMovieEntity> QueryMovies(PlaylistEntity pl, PlaylistUserOverlay overlay,
            string categoryId, string query, string sort, int limit = 240)
        {
            var opened = GetOpened(pl);
            // Without an opened catalog for this playlist, every path returns an empty list rather
            // than throwing.
            if (opened == null) return new List<VodMovieEntity>();
            var allowed = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            // Hidden ids compare case-insensitively, matching the comparer used for the controls
            // lookup inside RunVodQuery.
            var hiddenIds = new HashSet<string>(
                overlay.mediaControls.Where(c => c.targetType == "MOVIE" && c.isHidden)
                    .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            List<VodMovieEntity> movies;
            if (categoryId == "FAVORITES")
            {
                movies = QueryMoviesByIds(pl, opened, overlay, overlay.favMovies);
            }
            else if (categoryId == "CONTINUE")
            {
                // Keeps the 80 most recently watched ids; the IN query returns rows in database
                // order, so the result is re-sorted by lastWatchedAt afterwards.
                var ids = overlay.movieWatches.OrderByDescending(kv => kv.Value.lastWatchedAt)
                    .Select(kv => kv.Key).Take(80);
                movies = QueryMoviesByIds(pl, opened, overlay, ids)
                    .OrderByDescending(m => m.lastWatchedAt).ToList();
            }
            else
            {
                // A null query becomes empty, and whitespace-only text counts as no search, so the
                // unfiltered SQL branch is chosen.
                var trimmed = (query ?? "").Trim();
                var binds = new List<string>();
                string sql;
                if (categoryId == "RECENTLY_ADDED")
                {
                    // When category restrictions exist, rows outside the allowed set are dropped
                    // after SQL, so five times the limit is read to leave room: limit 240 reads up
                    // to 1200 rows, while limit 5000 would be 25000 and is capped at 20000.
                    var raFetchLimit = allowed != null ? Math.Min(20000, limit * 5) : limit;
                    if (trimmed.Length == 0)
                    {
                        // rowid DESC breaks ties between movies that share the same addedAt value.
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies ORDER BY addedAt DESC, rowid DESC LIMIT ?";
                        // Binds are all passed as text; the limit is formatted with the invariant
                        // culture so its digits stay plain ASCII.
                        binds.Add(raFetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY addedAt DESC, rowid DESC LIMIT ?";
                        // The same pattern is bound twice, once for name and once for cleanTitle,
                        // because each LIKE has its own positional placeholder.
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(raFetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL")
                {
                    // A disallowed category is rejected before any SQL runs. Every row in a single
                    // category shares that category id, so the plain limit is enough and no
                    // over-fetch is used below.
                    if (allowed != null && !allowed.Contains(categoryId))
                        return new List<VodMovieEntity>();
                    if (trimmed.Length == 0)
                    {
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId);
                        binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies WHERE categoryId = ? AND (name LIKE ? OR cleanTitle LIKE ?) ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId);
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    // Same over-fetch rule as the recently-added branch, for browsing the whole
                    // catalog.
                    var fetchLimit = allowed != null ? Math.Min(20000, limit * 5) : limit;
                    if (trimmed.Length == 0)
                    {
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies ORDER BY rowid ASC LIMIT ?";
                        binds.Add(fetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                              "FROM vod_movies WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(fetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Locked items are dropped only from the broad views (all, empty category and
                // recently added); inside a named category they still appear, with artwork and
                // cast blanked by RunVodQuery.
                bool excludeLocked = string.IsNullOrEmpty(categoryId)
                    || categoryId == "ALL"
                    || categoryId == "RECENTLY_ADDED";
                movies = RunVodQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, limit, excludeLocked);
            }

            switch (sort)
            {
                case "TOP_RATED":
                    // Rating is the enriched rating, or the catalog rating10 divided by ten, as
                    // set in RunVodQuery.
                    return movies.OrderByDescending(m => m.rating).ToList();
                case "NEWEST":
                    // Years that do not parse as integers, such as empty or "N/A", become 0 and
                    // sink to the end. Ties within a year fall back to the newest addedAt.
                    return movies.OrderByDescending(m =>
                        int.TryParse(m.year, out var y) ? y : 0)
                        .ThenByDescending(m => m.addedAt).ToList();
                case "A_TO_Z":
                    // Uses cleanTitle with name as the fallback. RunVodQuery already substitutes
                    // name when cleanTitle is empty, so this mostly guards entities built
                    // elsewhere.
                    return movies.OrderBy(m =>
                        string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle).ToList();
                default:
                    // An unknown or null sort keeps the SQL order, for example addedAt descending
                    // for recently added.
                    return movies;
            }
        }

        /// <summary>Batch fetch movies by ID — used for Favorites and Continue Watching.</summary>
        public List<VodMovieEntity> QueryMoviesByIds(PlaylistEntity pl, OpenedCatalogDb opened,
            PlaylistUserOverlay overlay, IEnumerable<string> idsEnum)
        {
            // Empty ids are removed and duplicates collapse case-insensitively, then at most 200
            // are kept, so the IN list has at most 200 parameters.
            var ids = idsEnum != null
                ? idsEnum.Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList()
                : null;
            if (opened == null || ids == null || ids.Count == 0)
                return new List<VodMovieEntity>();

            // One "?" per id: three ids give "?,?,?", and the ids list itself becomes the bind
            // list in the same order.
            var placeholders = string.Join(",", ids.Select(_ => "?"));
            var sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                      $"FROM vod_movies WHERE streamId IN ({placeholders})";
            // No allowed set and an empty hidden set are passed, so rows are not filtered by
            // category or hidden controls here. Locked rows are still returned, because
            // excludeLocked keeps its default of false.
            return RunVodQuery(pl, opened, overlay, sql, ids, null, new HashSet<string>(), 200);
        }

        /// <summary>Same-title / same-TMDB variants of a movie.</summary>
        public List<VodMovieEntity> FindMovieVariants(PlaylistEntity pl, PlaylistUserOverlay overlay,
            string cleanTitle, int tmdbId)
        {
            // Collects up to 25 matches by exact title (case-insensitive) plus up to 25 by TMDB
            // id, so at most 50 distinct movies come back.
            var opened = GetOpened(pl);
            if (opened == null) return new List<VodMovieEntity>();
            var allowed = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            // Keying by streamId merges the two lookups, so a movie found by both title and TMDB
            // id appears once.
            var byId = new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);

            // The title lookup is skipped for blank titles; otherwise it would match catalog rows
            // whose cleanTitle is empty.
            if (!string.IsNullOrWhiteSpace(cleanTitle))
            {
                var found = RunVodQuery(pl, opened, overlay,
                    "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                    "FROM vod_movies WHERE cleanTitle = ? COLLATE NOCASE LIMIT 25",
                    new List<string> { cleanTitle.Trim() }, allowed, new HashSet<string>(), 25);
                foreach (var m in found) byId[m.streamId] = m;
            }
            // Zero or negative TMDB ids mean the movie has no TMDB id, so no TMDB lookup is run.
            if (tmdbId > 0)
            {
                var found = RunVodQuery(pl, opened, overlay,
                    "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath " +
                    "FROM vod_movies WHERE tmdbId = ? LIMIT 25",
                    new List<string> { tmdbId.ToString(CultureInfo.InvariantCulture) }, allowed, new HashSet<string>(), 25);
                foreach (var m in found) byId[m.streamId] = m;
            }
            // Dictionary enumeration order is not a sort order; callers should not rely on the
            // order of variants.
            return byId.Values.ToList();
        }

        /// <summary>
        /// Shared row reader for every movie query. The SQL must select its eleven columns in the
        /// order read below (streamId at 0 through relPath at 10), and binds fill the "?"
        /// placeholders in order. It returns at most limit rows after filtering.
        /// </summary>
        private List<VodMovieEntity> RunVodQuery(PlaylistEntity pl, OpenedCatalogDb opened,
            PlaylistUserOverlay overlay, string sql, List<string> binds,
            HashSet<string> allowed, HashSet<string> hiddenIds, int limit,
            bool excludeLocked = false)
        {
            // The trailing slash is removed so that joining with "/" never produces a double
            // slash. Credentials are URL-escaped once here and reused for every row.
            var pfx = (pl.serverUrl ?? "").TrimEnd('/');
            var eu = Uri.EscapeDataString(pl.username ?? "");
            var ep = Uri.EscapeDataString(pl.password ?? "");
            var urlPrefix = pfx + "/movie/" + eu + "/" + ep + "/";

            // Fetched once per query instead of once per row, because each row checks its category
            // against this set.
            var lockedCatIds = GetLockedCategoryIds(opened, "VOD", overlay);
            // When several MOVIE controls share a target id, ignoring case, the first one wins.
            var controls = overlay.mediaControls
                .Where(c => c.targetType == "MOVIE")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var list = new List<VodMovieEntity>();
            // Preparing, stepping and finalizing all happen under the catalog's query lock, so two
            // threads never step statements on the shared handle at the same time.
            lock (opened.QueryLock)
            {
                var stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                // A statement that fails to prepare yields an empty list rather than an exception.
                if (stmt == IntPtr.Zero) return list;
                try
                {
                    // SQLite parameter indexes start at 1, so bind i goes to slot i + 1.
                    for (int i = 0; i < binds.Count; i++) NativeSqlite.BindText(stmt, i + 1, binds[i]);
                    // The limit counts accepted rows, not stepped rows, so skipped hidden,
                    // disallowed or locked rows do not use up the limit.
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW && list.Count < limit)
                    {
                        var streamId = NativeSqlite.ColString(stmt, 0);
                        var catId = NativeSqlite.ColString(stmt, 5);
                        // Rows without a stream id are skipped, because the id forms both the uid
                        // and the fallback URL.
                        if (string.IsNullOrEmpty(streamId) || hiddenIds.Contains(streamId)) continue;
                        if (allowed != null && !allowed.Contains(catId)) continue;

                        var name = NativeSqlite.ColString(stmt, 1);
                        var cleanTitle = NativeSqlite.ColString(stmt, 2);
                        var year = NativeSqlite.ColString(stmt, 3);
                        var posterRaw = NativeSqlite.ColString(stmt, 4);
                        var ext = NativeSqlite.ColString(stmt, 6);
                        // A missing container extension defaults to mp4; the default feeds both
                        // the fallback URL and containerExtension.
                        if (string.IsNullOrEmpty(ext)) ext = "mp4";
                        var tmdb = NativeSqlite.ColInt(stmt, 7);
                        var rating10 = NativeSqlite.ColInt(stmt, 8);
                        var addedAt = NativeSqlite.ColLong(stmt, 9);
                        var relPath = NativeSqlite.ColString(stmt, 10);
                        string streamUrl;
                        // A stored relative path takes priority. Its {U} and {P} markers are
                        // replaced by the escaped username and password. If the result starts with
                        // "http" it is used as is; otherwise it is joined to the server prefix
                        // with exactly one slash.
                        if (!string.IsNullOrEmpty(relPath))
                        {
                            var built = relPath.Replace("{U}", eu).Replace("{P}", ep);
                            streamUrl = built.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                ? built : pfx + "/" + built.TrimStart('/');
                        }
                        else streamUrl = urlPrefix + streamId + "." + ext;

                        // Category ids missing from the name map show as "Movies".
                        var catName = opened.VodCatNames.TryGetValue(catId, out var cn) ? cn : "Movies";
                        CloudMovieProgress progress;
                        overlay.movieWatches.TryGetValue(streamId, out progress);
                        VodMovieEntity enrich;
                        overlay.enrichedMovies.TryGetValue(streamId, out enrich);
                        UserMediaControlEntity ctl;
                        controls.TryGetValue(streamId, out ctl);

                        // A movie counts as adult when its category is locked, or when the
                        // adult-text check matches its name or category name. Adult implies
                        // locked, and a per-item control can also lock a movie that is not adult.
                        var isAdult = lockedCatIds.Contains(catId) || IsAdultText(name) || IsAdultText(catName);
                        var isLocked = isAdult || (ctl?.isLocked ?? false);
                        if (excludeLocked && isLocked) continue;
                        // For locked entries the poster, backdrop, clear logo and cast are
                        // blanked, while title, plot and URL are kept. The rating prefers a
                        // positive enriched value; otherwise rating10 is divided by ten, so 73
                        // becomes 7.3. A positive catalog TMDB id beats the enriched one.
                        list.Add(new VodMovieEntity
                        {
                            uid = $"{pl.id}_vod_{streamId}",
                            playlistId = pl.id,
                            streamId = streamId,
                            name = name,
                            cleanTitle = string.IsNullOrEmpty(cleanTitle) ? name : cleanTitle,
                            year = year,
                            posterUrl = isLocked ? "" : (!string.IsNullOrEmpty(enrich?.posterUrl) ? enrich.posterUrl : opened.DecodeUrl(posterRaw)),
                            backdropUrl = isLocked ? "" : (enrich?.backdropUrl ?? ""),
                            clearLogoUrl = isLocked ? "" : (enrich?.clearLogoUrl ?? ""),
                            categoryId = catId,
                            categoryName = catName,
                            containerExtension = ext,
                            streamUrl = streamUrl,
                            tmdbId = tmdb > 0 ? tmdb : enrich?.tmdbId,
                            rating = enrich != null && enrich.rating > 0 ? enrich.rating : rating10 / 10.0,
                            plot = enrich?.plot ?? "",
                            tagline = enrich?.tagline ?? "",
                            genres = enrich?.genres ?? "",
                            cast = isLocked ? new List<CastMemberDto>() : (enrich?.cast ?? new List<CastMemberDto>()),
                            director = enrich?.director ?? "",
                            durationSecs = enrich?.durationSecs ?? 0,
                            trailerKey = enrich?.trailerKey ?? "",
                            addedAt = addedAt,
                            isAdult = isAdult,
                            isFavorite = overlay.favMovies.Contains(streamId),
                            isPinned = ctl?.isPinned ?? false,
                            isLocked = isLocked,
                            watchProgressMs = progress?.progressMs ?? 0,
                            watchDurationMs = progress?.durationMs ?? 0,
                            lastWatchedAt = progress?.lastWatchedAt ?? 0,
                            tmdbEnriched = enrich != null,
                            editionLabel = DetectEditionBadge(name)
                        });
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            // Reaching this line means the statement has already been finalized by the finally
            // block.
            return list;
        }

        /// <summary>
        /// Mirrors QueryMovies for series, with no CONTINUE category. Reserved ids, search handling
        /// and the over-fetch rule match the movie path, and rows are read by RunSeriesQuery.
        /// </summary>
        public List<SeriesEntity> QuerySeries(PlaylistEntity pl, PlaylistUserOverlay overlay,
            string categoryId, string query, string sort, int limit = 240)
        {
            var opened = GetOpened(pl);
            if (opened == null) return new List<SeriesEntity>();
            // Category restrictions for series are looked up under "SERIES", separately from the
            // movie ones.
            var allowed = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            var hiddenIds = new HashSet<string>(
                overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden)
                    .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            List<SeriesEntity> series;
            // The favourites path uses the by-ID helper, so no category SQL is built for it.
            if (categoryId == "FAVORITES")
            {
                series = QuerySeriesByIds(pl, opened, overlay, overlay.favSeries);
            }
            else
            {
                var trimmed = (query ?? "").Trim();
                var binds = new List<string>();
                string sql;
                if (categoryId == "RECENTLY_ADDED")
                {
                    // Same cap as for movies: limit 240 reads up to 1200 rows, and the caller's
                    // limit is passed separately so the reader still stops at 240.
                    var raFetch = allowed != null ? Math.Min(20000, limit * 5) : limit;
                    if (trimmed.Length == 0)
                    {
                        // Series ordering uses lastModified where movies use addedAt, with rowid
                        // DESC breaking ties.
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series ORDER BY lastModified DESC, rowid DESC LIMIT ?";
                        binds.Add(raFetch.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY lastModified DESC, rowid DESC LIMIT ?";
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(raFetch.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL")
                {
                    // A category outside the allowed set returns nothing before any SQL runs.
                    if (allowed != null && !allowed.Contains(categoryId))
                        return new List<SeriesEntity>();
                    if (trimmed.Length == 0)
                    {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId);
                        binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series WHERE categoryId = ? AND (name LIKE ? OR cleanTitle LIKE ?) ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId);
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    // Over-fetch for the whole-catalog view, capped at 20000 rows.
                    var fetchLimit = allowed != null ? Math.Min(20000, limit * 5) : limit;
                    if (trimmed.Length == 0)
                    {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series ORDER BY rowid ASC LIMIT ?";
                        binds.Add(fetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                              "FROM tv_series WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add("%" + trimmed + "%");
                        binds.Add("%" + trimmed + "%");
                        binds.Add(fetchLimit.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Only the all, empty and recently-added views ask the reader to leave out locked
                // series.
                bool excludeLocked = string.IsNullOrEmpty(categoryId)
                    || categoryId == "ALL"
                    || categoryId == "RECENTLY_ADDED";
                // The SQL here selects ten columns (seriesId through lastModified), and every
                // series statement in this file uses that same column order.
                series = RunSeriesQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, limit, excludeLocked);
            }

            switch (sort)
            {
                case "TOP_RATED":
                    return series.OrderByDescending(s => s.rating).ToList();
                case "NEWEST":
                    // Non-numeric years sort as 0, and ties within a year are broken by
                    // lastModified, newest first.
                    return series.OrderByDescending(s =>
                        int.TryParse(s.year, out var y) ? y : 0)
                        .ThenByDescending(s => s.lastModified).ToList();
                case "A_TO_Z":
                    // Titles sort with the default string comparer, using cleanTitle when present
                    // and name otherwise.
                    return series.OrderBy(s =>
                        string.IsNullOrEmpty(s.cleanTitle) ? s.name : s.cleanTitle).ToList();
                default:
                    // An unknown sort keeps the row order from SQL.
                    return series;
            }
        }

        /// <summary>Batch fetch series by ID — used for Favorites section.</summary>
        public List<SeriesEntity> QuerySeriesByIds(PlaylistEntity pl, OpenedCatalogDb opened,
            PlaylistUserOverlay overlay, IEnumerable<string> idsEnum)
        {
            // Empty ids are dropped, duplicates collapse ignoring case, and at most 200 ids are
            // kept for the IN list.
            var ids = idsEnum != null
                ? idsEnum.Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList()
                : null;
            if (opened == null || ids == null || ids.Count == 0)
                return new List<SeriesEntity>();

            // One placeholder is built per remaining id, and the id list doubles as the bind list.
            var placeholders = string.Join(",", ids.Select(_ => "?"));
            var sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                      $"FROM tv_series WHERE seriesId IN ({placeholders})";
            // No allowed set and an empty hidden set are passed, with a row limit of 200 to match
            // the id cap.
            return RunSeriesQuery(pl, opened, overlay, sql, ids, null, new HashSet<string>(), 200);
        }

        /// <summary>Same-title variants of a series.</summary>
        public List<SeriesEntity> FindSeriesVariants(PlaylistEntity pl, PlaylistUserOverlay overlay,
            string cleanTitle)
        {
            // A blank title returns an empty list before any query runs, so the exact-match lookup
            // is never run with an empty title.
            var opened = GetOpened(pl);
            if (opened == null || string.IsNullOrWhiteSpace(cleanTitle))
                return new List<SeriesEntity>();
            var allowed = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            // Unlike FindMovieVariants, this lookup passes the user's hidden series ids to the
            // reader along with the allowed set.
            var hiddenIds = new HashSet<string>(
                overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden)
                    .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            // Exact title match ignoring case, limited to 20 rows both in SQL and in the reader.
            return RunSeriesQuery(pl, opened, overlay,
                "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified " +
                "FROM tv_series WHERE cleanTitle = ? COLLATE NOCASE LIMIT 20",
                new List<string> { cleanTitle.Trim() }, allowed, hiddenIds, 20);
        }
    }
}

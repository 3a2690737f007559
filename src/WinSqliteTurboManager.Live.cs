/*
 * Reads live TV categories, channels and EPG programmes for a playlist from an opened SQLite
 * catalog, merging in a per-user overlay of hide, lock, pin, favourite and recent marks. Category
 * and channel queries first resolve the opened catalog, then apply the playlist's allowed-category
 * set and the per-target controls, and mark items adult or locked from server metadata, user locks
 * and name text. Channel rows become entities with computed stream URLs, and now/next/later
 * programmes are then attached from the EPG database, or from the catalog database when no EPG one
 * is open. Every native statement here is prepared, stepped and finalized under the catalog's
 * QueryLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RendaTia
{
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Returns the visible categories of one kind for a playlist. It drops rows whose kind
        /// differs (ignoring case), whose id is outside the allowed set, or whose control is
        /// hidden, and copies the rest into new entities with a playlist-scoped uid.
        /// </summary>
        public List<MediaCategoryEntity> GetCategories(PlaylistEntity pl, string kind, PlaylistUserOverlay overlay,
                                                       bool showAdult)
        {
            // With no opened catalog there is nothing to read, so an empty list comes back rather
            // than null.
            var opened = GetOpened(pl);
            if (opened == null) return new List<MediaCategoryEntity>();

            // A null set means no prefix restriction; the filter below only applies when a set is
            // returned.
            HashSet<string> allowed  = opened.AllowedCategoryIds(kind, pl.allowedPrefixes);
            // Controls are keyed as targetType_targetId, ignoring case, so lookups must build the
            // same shape, as the loop below does. Only the first control per key is kept.
            var controlsByKey = overlay?.mediaControls?
                .GroupBy(c => c.targetType + "_" + c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, UserMediaControlEntity>();

            // Only the exact strings "VOD" and "SERIES" select their control types; any other
            // kind, including lower-case ones, is treated as live.
            string ctype = kind == "VOD" ? "VOD_CATEGORY" : kind == "SERIES" ? "SERIES_CATEGORY" : "LIVE_CATEGORY";

            // Prefer the UI-overlay list when one is present for this playlist.
            List<MediaCategoryEntity> src;
            // The overlay list wins only when it exists and is non-empty; an empty overlay list
            // falls back to the catalog's full category list.
            if (pl != null && _catOverlays.TryGetValue(pl.id, out var ov) && ov != null && ov.Count > 0)
                src = ov;
            else
                src = opened.AllCategories;

            var result = new List<MediaCategoryEntity>();
            foreach (var c in src)
            {
                if (!string.Equals(c.kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (allowed != null && !allowed.Contains(c.categoryId)) continue;

                UserMediaControlEntity ctrl;
                // A missing control leaves ctrl null, so that category is shown, unpinned and only
                // locked if adult.
                controlsByKey.TryGetValue(ctype + "_" + c.categoryId, out ctrl);
                if (ctrl != null && ctrl.isHidden) continue;

                // A category counts as adult via server metadata or its name text.
                bool effAdult = c.isAdult || IsAdultText(c.name);
                // Adult always implies locked; a user lock can add a lock but cannot clear an
                // adult one. Example uid for playlist 7, kind LIVE, category 12: "7_LIVE_12".
                result.Add(new MediaCategoryEntity
                {
                    uid        = pl.id + "_" + kind + "_" + c.categoryId,
                    playlistId = pl.id,
                    categoryId = c.categoryId,
                    name       = c.name,
                    kind       = kind,
                    prefix     = c.prefix,
                    sortOrder  = c.sortOrder,
                    isAdult    = effAdult,
                    isLocked   = effAdult || (ctrl?.isLocked ?? false),
                    isPinned   = ctrl?.isPinned ?? false,
                    itemCount  = c.itemCount
                });
            }
            // Descending on a bool puts pinned entries first; LINQ ordering is stable, so ties on
            // sortOrder keep the source list's order.
            return result.OrderByDescending(x => x.isPinned).ThenBy(x => x.sortOrder).ToList();
        }

        /// <summary>
        /// Build the "locked categories" set.
        /// Combines SQLite-detected adult categories (server metadata) with overlay user lock marks.
        /// </summary>
        public HashSet<string> GetLockedCategoryIds(OpenedCatalogDb opened, string kind, PlaylistUserOverlay overlay)
        {
            // The set ignores case, so ids from metadata and from the overlay that differ only in
            // case collapse to one entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The adult-id collection follows the same exact-match kind mapping as the control
            // type below: anything other than "VOD" or "SERIES" uses the live set.
            if (opened != null)
                foreach (string id in kind == "VOD" ? opened.AdultVodCatIds : kind == "SERIES" ? opened.AdultSeriesCatIds : opened.AdultLiveCatIds)
                    set.Add(id);

            if (overlay?.mediaControls != null)
            {
                string ctype = kind == "VOD" ? "VOD_CATEGORY" : kind == "SERIES" ? "SERIES_CATEGORY" : "LIVE_CATEGORY";
                // Only controls that are locked, match the category type ignoring case and carry a
                // non-empty id are added; hidden-only or pinned-only controls do not lock
                // anything.
                foreach (var c in overlay.mediaControls)
                    if (c.isLocked && string.Equals(c.targetType, ctype, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(c.targetId))
                        set.Add(c.targetId);
            }
            return set;
        }

        /// <summary>
        /// Returns up to limit live channels for one category, for all categories, or for the
        /// virtual FAVORITES and RECENT lists, optionally filtered by a name substring. Pinned
        /// channels come first and the rest keep database rowid order.
        /// </summary>
        public List<LiveChannelEntity> QueryLiveChannels(PlaylistEntity pl, PlaylistUserOverlay overlay,
                                                          string categoryId, string query, int limit = 350)
        {
            var opened = GetOpened(pl);
            if (opened == null) return new List<LiveChannelEntity>();

            var allowed = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            // Hidden channel ids; the target type here is compared with exact case, unlike the
            // category control keys.
            var hidden  = new HashSet<string>(
                overlay.mediaControls
                    .Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden)
                    .Select(c => c.targetId),
                StringComparer.OrdinalIgnoreCase);

            // Per-stream control lookup, keeping the first control when several target the same
            // stream id.
            var ctrlBySid = overlay.mediaControls
                .Where(c => c.targetType == "LIVE_CHANNEL")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Favourites virtual
            if (categoryId == "FAVORITES")
                return QueryLiveByIds(pl, opened, overlay, overlay.favChannels, ctrlBySid);

            // The virtual lists go straight to the id lookup, so they skip the allowed-category
            // filter, the locked-drop step and the limit. RECENT takes the 80 newest watch times
            // and re-sorts afterwards because the IN query returns rows in database order.
            if (categoryId == "RECENT")
            {
                var lastWatched = overlay.recentChannels
                    .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).Take(80).ToList();
                return QueryLiveByIds(pl, opened, overlay, lastWatched, ctrlBySid)
                       .OrderByDescending(c => c.lastWatchedAt).ToList();
            }

            // URL parts are built once per query. For example, user "a b", password "pw" and a
            // blank format give prefix base + "/live/a%20b/pw/", suffix ".ts" and fallback
            // ".m3u8"; an "m3u8" format swaps the fallback to ".ts".
            string cleanBase   = (pl.serverUrl ?? "").TrimEnd('/');
            string encU        = Uri.EscapeDataString(pl.username ?? "");
            string encP        = Uri.EscapeDataString(pl.password ?? "");
            string liveFormat  = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            string livePrefix  = cleanBase + "/live/" + encU + "/" + encP + "/";
            string liveSuffix  = "." + liveFormat;
            string hlsSuffix   = liveFormat == "m3u8" ? ".ts" : ".m3u8";

            string q  = (query ?? "").Trim();
            string sql;
            var    binds = new List<string>();

            // Empty or "ALL" both mean the all-categories mode, which is the only mode where
            // locked channels are dropped.
            bool isAllCategories = string.IsNullOrEmpty(categoryId) || categoryId == "ALL";

            // A disallowed category returns an empty list before any SQL runs.
            if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL")
            {
                // Specific category requested by user: always fetch the full unfiltered list.
                // Locked entries are only dropped when the user is on "All Categories".
                if (allowed != null && !allowed.Contains(categoryId))
                    return new List<LiveChannelEntity>();
                // Without a search term every row in the category is read, up to limit.
                if (q.Length == 0)
                {
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                          "FROM live_channels WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?";
                    binds.Add(categoryId);
                    binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // The term is wrapped as %term% for a substring match; SQLite LIKE ignores
                    // case for ASCII letters by default.
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                          "FROM live_channels WHERE categoryId = ? AND name LIKE ? ORDER BY rowid ASC LIMIT ?";
                    binds.Add(categoryId);
                    binds.Add("%" + q + "%");
                    binds.Add(limit.ToString(CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // Fetch extra rows when category filtering is active so the post-filter window still fills
                // up to 'limit'. Cap at 20000.
                int qlimit = allowed == null ? limit : Math.Min(20000, limit * 6);
                // In all-categories mode rows are not filtered by category in SQL, so the allowed
                // and lock checks happen in the read loop below.
                if (q.Length == 0)
                {
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                          "FROM live_channels ORDER BY rowid ASC LIMIT ?";
                    // Example: limit 350 with an allowed set gives 2100 rows to scan; limit 5000
                    // would give 30000, capped to 20000. Without an allowed set only limit rows
                    // are read.
                    binds.Add(qlimit.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                          "FROM live_channels WHERE name LIKE ? ORDER BY rowid ASC LIMIT ?";
                    binds.Add("%" + q + "%");
                    binds.Add(qlimit.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Locked category ids are gathered before taking the query lock, since that call only
            // reads in-memory sets and the overlay.
            var items = new List<LiveChannelEntity>();
            // Compute locked category IDs (server metadata + manual overlay) once per query
            var lockedCats = GetLockedCategoryIds(opened, "LIVE", overlay);
            // All statements on this catalog's native handle are serialised through this lock.
            lock (opened.QueryLock)
            {
                // A failed prepare returns the empty list; the finally block is only entered after
                // a handle exists, so finalize never sees a zero handle.
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return items;
                try
                {
                    // SQLite parameter indexes start at 1, and binds were added in placeholder
                    // order.
                    for (int j = 0; j < binds.Count; j++) NativeSqlite.BindText(stmt, j + 1, binds[j]);
                    // Rows are read in rowid order and filtered as they come, so reading stops as
                    // soon as 'limit' channels survive the hidden, allowed and lock checks.
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW && items.Count < limit)
                    {
                        string sid  = NativeSqlite.ColString(stmt, 0);
                        string cat  = NativeSqlite.ColString(stmt, 4);
                        // Rows with an empty stream id are skipped because the id keys uids,
                        // controls and favourites.
                        if (string.IsNullOrEmpty(sid) || hidden.Contains(sid)) continue;
                        if (allowed != null && !allowed.Contains(cat)) continue;
                        var entity = BuildLiveEntity(opened, pl.id, stmt, cleanBase, encU, encP,
                                                     livePrefix, liveSuffix, hlsSuffix, overlay, ctrlBySid, lockedCats);
                        // In a specific category locked channels stay in the list, with their lock
                        // flag and blanked logo set by the builder.
                        if (isAllCategories && entity.isLocked) continue;
                        items.Add(entity);
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }

            // EPG lookup runs after the catalog lock is released and takes its own lock on
            // whichever database it uses.
            AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, items);

            // Pinned first; rest preserve SQLite rowid order
            return items.OrderByDescending(c => c.isPinned).ToList();
        }

        /// <summary>
        /// Loads channels by stream id without hidden, allowed or lock filtering. Ids are trimmed
        /// of empties, de-duplicated ignoring case and capped at 200, and rows come back in
        /// database order, not input order.
        /// </summary>
        public List<LiveChannelEntity> QueryLiveByIds(PlaylistEntity pl, OpenedCatalogDb opened,
                                                      PlaylistUserOverlay overlay,
                                                      IEnumerable<string> streamIds,
                                                      Dictionary<string, UserMediaControlEntity> ctrlBySid = null)
        {
            var workIds = streamIds?.Where(x => !string.IsNullOrEmpty(x))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Take(200).ToList();
            if (opened == null || workIds == null || workIds.Count == 0)
                return new List<LiveChannelEntity>();

            // When no lookup is passed in, one is built the same way as in the category query.
            if (ctrlBySid == null)
                ctrlBySid = overlay.mediaControls
                    .Where(c => c.targetType == "LIVE_CHANNEL")
                    .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            string cleanBase   = (pl.serverUrl ?? "").TrimEnd('/');
            string encU        = Uri.EscapeDataString(pl.username ?? "");
            string encP        = Uri.EscapeDataString(pl.password ?? "");
            string liveFormat  = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            string livePrefix  = cleanBase + "/live/" + encU + "/" + encP + "/";
            string liveSuffix  = "." + liveFormat;
            string hlsSuffix   = liveFormat == "m3u8" ? ".ts" : ".m3u8";

            // One placeholder per id; three ids give "?,?,?".
            string inClause = string.Join(",", workIds.Select(_ => "?"));
            string sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath " +
                         "FROM live_channels WHERE streamId IN (" + inClause + ")";

            var items = new List<LiveChannelEntity>();
            var lockedCats = GetLockedCategoryIds(opened, "LIVE", overlay);
            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return items;
                try
                {
                    for (int j = 0; j < workIds.Count; j++) NativeSqlite.BindText(stmt, j + 1, workIds[j]);
                    // Every matching row is kept; duplicate stream ids in the table would produce
                    // duplicate entities.
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                        items.Add(BuildLiveEntity(opened, pl.id, stmt, cleanBase, encU, encP,
                                                  livePrefix, liveSuffix, hlsSuffix, overlay, ctrlBySid, lockedCats));
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }

            AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, items);
            return items;
        }

        /// <summary>
        /// Turns the current row of a statement into a channel entity. Column positions 0 to 7 must
        /// match the SELECT list used by both callers.
        /// </summary>
        private LiveChannelEntity BuildLiveEntity(OpenedCatalogDb opened, long playlistId, IntPtr stmt,
                                                   string cleanBase, string encU, string encP,
                                                   string livePrefix, string liveSuffix, string hlsSuffix,
                                                   PlaylistUserOverlay overlay,
                                                   Dictionary<string, UserMediaControlEntity> ctrlBySid,
                                                   HashSet<string> lockedCats = null)
        {
            string sid     = NativeSqlite.ColString(stmt, 0);
            int num        = NativeSqlite.ColInt(stmt, 1);
            string name    = NativeSqlite.ColString(stmt, 2);
            string logo    = NativeSqlite.ColString(stmt, 3);
            string catId   = NativeSqlite.ColString(stmt, 4);
            string epgKey  = NativeSqlite.ColString(stmt, 5);
            int catchupDays = NativeSqlite.ColInt(stmt, 6);
            string relPath = NativeSqlite.ColString(stmt, 7);

            string streamUrl, fallbackUrl;
            // Without a stored path the URL is prefix + id + suffix, with an HLS fallback. With
            // one, {U} and {P} are replaced by the encoded credentials, an http path is used as
            // is, otherwise it is joined to the base, and there is no fallback.
            if (string.IsNullOrEmpty(relPath))
            {
                streamUrl   = livePrefix + sid + liveSuffix;
                fallbackUrl = livePrefix + sid + hlsSuffix;
            }
            else
            {
                string resolved = relPath
                    .Replace("{U}", encU).Replace("{P}", encP);
                streamUrl = resolved.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? resolved
                    : cleanBase + "/" + resolved.TrimStart('/');
                fallbackUrl = "";
            }

            // Channels whose category id is unknown are labelled "General".
            string catName = opened.LiveCatNames.TryGetValue(catId, out var cn) ? cn : "General";
            ctrlBySid.TryGetValue(sid, out var ctrl);
            // A channel never watched gets the default watch time.
            overlay.recentChannels.TryGetValue(sid, out var lastWatched);

            // Any id in the locked set counts as adult, so a user-locked category makes its
            // channels adult as well as locked.
            bool chAdult = (lockedCats != null && lockedCats.Contains(catId))
                || opened.AdultLiveCatIds.Contains(catId)
                || IsAdultText(name) || IsAdultText(catName);
            // A per-channel user lock adds a lock without setting the adult flag.
            bool chLocked = chAdult || (ctrl?.isLocked ?? false);

            // Locked channels get an empty logo URL, so their artwork is not loaded.
            return new LiveChannelEntity
            {
                uid            = playlistId + "_live_" + sid,
                playlistId     = playlistId,
                streamId       = sid,
                num            = num,
                name           = name,
                logoUrl        = chLocked ? "" : opened.DecodeUrl(logo),
                categoryId     = catId,
                categoryName   = catName,
                epgChannelId   = epgKey,
                streamUrl      = streamUrl,
                fallbackHlsUrl = fallbackUrl,
                hasCatchup     = catchupDays > 0,
                catchupDays    = catchupDays,
                isFavorite     = overlay.favChannels.Contains(sid),
                isPinned       = ctrl?.isPinned ?? false,
                isLocked       = chLocked,
                isAdult        = chAdult,
                lastWatchedAt  = lastWatched
            };
        }

        /// <summary>
        /// Fills now, next and later programmes for each channel. The key is the EPG id, or the
        /// stream id when that is empty; only the first 180 distinct keys are queried, so channels
        /// beyond that keep their current values.
        /// </summary>
        private void AttachNowNextEpg(OpenedCatalogDb opened, long playlistId, List<LiveChannelEntity> channels)
        {
            var keys = channels
                .Select(c => string.IsNullOrEmpty(c.epgChannelId) ? c.streamId : c.epgChannelId)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(180)
                .ToList();
            // No usable keys means no query and no change to any channel.
            if (keys.Count == 0) return;

            // Programmes overlapping the window from now to 18 hours ahead are fetched, in start
            // order.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 18 hours ahead
            long to  = now + (18L * 3600);
            string inClause = string.Join(",", keys.Select(_ => "?"));
            string sql = "SELECT rowid, channelEpgId, startEpochSec, endEpochSec, title, description " +
                         "FROM epg_programs WHERE channelEpgId IN (" + inClause + ") " +
                         "AND endEpochSec > ? AND startEpochSec < ? " +
                         "ORDER BY startEpochSec ASC";

            var grouped = new Dictionary<string, List<EpgProgramEntity>>(StringComparer.OrdinalIgnoreCase);

            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return;
                try
                {
                    // Bind order must follow the placeholders: every key, then now, then the
                    // window end.
                    int j = 1;
                    foreach (var k in keys) NativeSqlite.BindText(stmt, j++, k);
                    NativeSqlite.sqlite3_bind_int64(stmt, j++, now);
                    NativeSqlite.sqlite3_bind_int64(stmt, j++, to);
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                    {
                        string key = NativeSqlite.ColString(stmt, 1);
                        if (!grouped.TryGetValue(key, out var list))
                        {
                            list = new List<EpgProgramEntity>();
                            grouped[key] = list;
                        }
                        // Rows arrive in start order, so each key keeps its first four programmes
                        // and ignores the rest.
                        if (list.Count < 4)
                        {
                            list.Add(new EpgProgramEntity
                            {
                                id            = NativeSqlite.ColLong(stmt, 0),
                                playlistId    = playlistId,
                                channelEpgId  = key,
                                startEpochSec = NativeSqlite.ColLong(stmt, 2),
                                endEpochSec   = NativeSqlite.ColLong(stmt, 3),
                                title         = NativeSqlite.ColString(stmt, 4),
                                description   = NativeSqlite.ColString(stmt, 5)
                            });
                        }
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }

            foreach (var ch in channels)
            {
                string key = string.IsNullOrEmpty(ch.epgChannelId) ? ch.streamId : ch.epgChannelId;
                // Channels with no rows for their key are left untouched rather than cleared.
                if (grouped.TryGetValue(key, out var list) && list.Count > 0)
                {
                    // Now is the first programme spanning the current second; next and later are
                    // the first two starting after it.
                    ch.nowProgram   = list.FirstOrDefault(p => p.startEpochSec <= now && p.endEpochSec >= now);
                    var upcoming    = list.Where(p => p.startEpochSec > now).OrderBy(p => p.startEpochSec).ToList();
                    ch.nextProgram  = upcoming.Count > 0 ? upcoming[0] : null;
                    ch.laterProgram = upcoming.Count > 1 ? upcoming[1] : null;
                }
            }
        }

        /// <summary>
        /// Returns up to 60 programmes for one EPG key that overlap the range, in start order. With
        /// range 1000 to 2000 a programme ending at 1000 is excluded and one starting at 1999 is
        /// included. Only the EPG database is read here, with no catalog fallback.
        /// </summary>
        public List<EpgProgramEntity> QueryChannelPrograms(PlaylistEntity pl, string epgKey,
                                                            long fromSec, long toSec)
        {
            var opened = GetOpenedForEpg(pl);
            var items  = new List<EpgProgramEntity>();
            // A missing EPG database or an empty key gives an empty list without touching SQLite.
            if (opened == null || string.IsNullOrEmpty(epgKey)) return items;

            string sql = "SELECT rowid, channelEpgId, startEpochSec, endEpochSec, title, description " +
                         "FROM epg_programs WHERE channelEpgId = ? " +
                         "AND endEpochSec > ? AND startEpochSec < ? ORDER BY startEpochSec ASC LIMIT 60";
            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return items;
                try
                {
                    NativeSqlite.BindText(stmt, 1, epgKey);
                    NativeSqlite.sqlite3_bind_int64(stmt, 2, fromSec);
                    NativeSqlite.sqlite3_bind_int64(stmt, 3, toSec);
                    // Each row is copied as stored; the playlist id comes from the argument, not
                    // the database.
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                        items.Add(new EpgProgramEntity
                        {
                            id           = NativeSqlite.ColLong(stmt, 0),
                            playlistId   = pl.id,
                            channelEpgId = NativeSqlite.ColString(stmt, 1),
                            startEpochSec = NativeSqlite.ColLong(stmt, 2),
                            endEpochSec   = NativeSqlite.ColLong(stmt, 3),
                            title        = NativeSqlite.ColString(stmt, 4),
                            description  = NativeSqlite.ColString(stmt, 5)
                        });
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            return items;
        }
    }
}

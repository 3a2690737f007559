/*
 * Builds the series list for a playlist from a SQL query against an opened catalog database. It
 * merges each row with the user's overlay: enrichment data, favorites and per-series pin and lock
 * controls. It then decides whether each series is adult or locked. The query must return ten
 * columns in a fixed order: id, name, clean title, year, poster, category id, TMDB id, rating,
 * genres and modified time. Two static helpers classify names as adult and derive a quality and
 * language badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTia
{
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// binds fill positional parameters. A null allowed set disables category filtering. limit
        /// caps how many entities are returned, not how many rows are scanned.
        /// </summary>
        private List<SeriesEntity> RunSeriesQuery(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, string sql, List<string> binds, HashSet<string> allowed, HashSet<string> hiddenIds, int limit, bool excludeLocked = false)
        {
            var lockedCats = GetLockedCategoryIds(opened, "SERIES", overlay);
            // When several controls share a target id (case-insensitive), only the first is kept,
            // so ToDictionary never sees a duplicate key.
            var controlMap = overlay.mediaControls.Where(c => c.targetType == "SERIES")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var res = new List<SeriesEntity>();
            // Holding QueryLock across prepare, step and finalize keeps other queries off the
            // shared native handle while this statement is live.
            lock (opened.QueryLock)
            {
                var st = NativeSqlite.Prepare(opened.DbHandle, sql);
                // A failed prepare yields an empty list rather than an error.
                if (st == IntPtr.Zero) return res;
                try
                {
                    // SQLite parameter indexes are 1-based, so binds[0] goes to ?1.
                    for (int i = 0; i < binds.Count; i++) NativeSqlite.BindText(st, i + 1, binds[i]);
                    while (NativeSqlite.sqlite3_step(st) == NativeSqlite.SQLITE_ROW && res.Count < limit)
                    {
                        string id = NativeSqlite.ColString(st, 0);
                        string catId = NativeSqlite.ColString(st, 5);
                        // Rows with no id, hidden ids and disallowed categories are skipped before
                        // the other columns are read. They do not count toward limit.
                        if (string.IsNullOrEmpty(id) || hiddenIds.Contains(id) || (allowed != null && !allowed.Contains(catId))) continue;

                        string name = NativeSqlite.ColString(st, 1);
                        string clean = NativeSqlite.ColString(st, 2);
                        string year = NativeSqlite.ColString(st, 3);
                        string posterRaw = NativeSqlite.ColString(st, 4);
                        int tmdb = NativeSqlite.ColInt(st, 6);
                        int ratingInt = NativeSqlite.ColInt(st, 7);
                        string genres = NativeSqlite.ColString(st, 8);
                        long modified = NativeSqlite.ColLong(st, 9);

                        // An unknown category falls back to the name "Series", which is also what
                        // the adult check below sees.
                        string catName = opened.SeriesCatNames.TryGetValue(catId, out var c) ? c : "Series";
                        overlay.enrichedSeries.TryGetValue(id, out var enr);
                        controlMap.TryGetValue(id, out var ctrl);

                        bool isLockedCat = lockedCats.Contains(catId);
                        // Adult status forces locking. Otherwise a series is locked only by an
                        // explicit overlay control.
                        bool isAdult = isLockedCat || IsAdultText(name) || IsAdultText(catName);
                        bool isLocked = isAdult || ctrl?.isLocked == true;
                        if (excludeLocked && isLocked) continue;

                        // Locked entries stay in the list unless excludeLocked is set, but their
                        // poster, backdrop, logo and cast are blanked. A positive enrichment
                        // rating wins; otherwise the stored integer is read in tenths, so 75
                        // becomes 7.5.
                        res.Add(new SeriesEntity
                        {
                            uid = $"{pl.id}_series_{id}", playlistId = pl.id, seriesId = id, name = name,
                            cleanTitle = string.IsNullOrEmpty(clean) ? name : clean, year = year,
                            posterUrl = isLocked ? "" : (!string.IsNullOrEmpty(enr?.posterUrl) ? enr.posterUrl : opened.DecodeUrl(posterRaw)),
                            backdropUrl = isLocked ? "" : enr?.backdropUrl ?? "",
                            clearLogoUrl = isLocked ? "" : enr?.clearLogoUrl ?? "",
                            categoryId = catId, categoryName = catName,
                            tmdbId = tmdb > 0 ? tmdb : enr?.tmdbId,
                            rating = enr != null && enr.rating > 0 ? enr.rating : ratingInt / 10.0,
                            plot = enr?.plot ?? "", tagline = enr?.tagline ?? "",
                            genres = !string.IsNullOrEmpty(enr?.genres) ? enr.genres : genres,
                            cast = isLocked ? new List<CastMemberDto>() : enr?.cast ?? new List<CastMemberDto>(), director = enr?.director ?? "",
                            trailerKey = enr?.trailerKey ?? "", lastModified = modified,
                            isAdult = isAdult, isFavorite = overlay.favSeries.Contains(id),
                            isPinned = ctrl?.isPinned == true, isLocked = isLocked,
                            tmdbEnriched = enr != null, editionLabel = DetectEditionBadge(name)
                        });
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(st); }
            }
            return res;
        }

        public static bool IsAdultText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Matching is a lowercase substring test anywhere in the text; any single hit is
            // enough.
            string l = s.ToLowerInvariant();
            return l.Contains("18+") || l.Contains("+18") || l.Contains("adult") || l.Contains("xxx") || l.Contains("porn") || l.Contains("erotic") || l.Contains("hentai") || l.Contains("nsfw") || l.Contains("onlyfans") || l.Contains("playboy") || l.Contains("brazzers") || l.Contains("xvideos") || l.Contains("xnxx") || l.Contains("for adults") || l.Contains("للكبار") || l.Contains("اباح");
        }

        public static string DetectEditionBadge(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return "";
            string l = rawName.ToUpperInvariant();
            var tags = new List<string>();
            // At most one resolution tag is added, and 4K takes precedence over FHD. For example,
            // "AR Show 2160P" yields "4K UHD • AR".
            if (l.Contains("4K") || l.Contains("UHD") || l.Contains("2160P")) tags.Add("4K UHD");
            else if (l.Contains("1080P") || l.Contains("FHD")) tags.Add("FHD");
            // Arabic markers are checked on rawName. At most one language tag is added, and the
            // first matching branch wins.
            if (rawName.Contains("مترجم") || l.StartsWith("AR ") || l.StartsWith("AR|") || l.Contains("[AR]")) tags.Add("AR");
            else if (rawName.Contains("مدبلج")) tags.Add("AR DUB");
            else if (l.StartsWith("EN ") || l.StartsWith("EN|") || l.Contains("[EN]")) tags.Add("EN");
            else if (l.StartsWith("FR ") || l.StartsWith("FR|") || l.Contains("[FR]") || l.Contains("VOSTFR")) tags.Add("FR");
            else if (l.StartsWith("TR ") || l.StartsWith("TR|") || l.Contains("[TR]")) tags.Add("TR");
            else if (l.StartsWith("DE ") || l.StartsWith("DE|") || l.Contains("[DE]")) tags.Add("DE");
            else if (l.StartsWith("ES ") || l.StartsWith("ES|") || l.Contains("[ES]")) tags.Add("ES");
            // With no tags, Join returns an empty string.
            return string.Join(" • ", tags);
        }
    }
}

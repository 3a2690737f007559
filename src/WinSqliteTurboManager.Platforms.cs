/*
 * Builds per-platform summaries of a playlist's catalog by linking categories to platforms,
 * filtering those links by adult, locked, hidden and allowed-prefix rules, and summing their item
 * counts by kind. LoadTrimmedPlatformLinks reads the media_platform_cats SQLite table under the
 * catalog's query lock. It falls back to matching category names against the MediaPlatformDefs
 * patterns when a custom category overlay exists or the query cannot be prepared.
 * QueryMediaPlatforms groups the links by platform id, fills display details from the matching
 * definition, and orders the result. NormalizeSeriesGenreToken maps English and Arabic genre
 * labels onto a fixed set of English names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTia
{
    public partial class WinSqliteTurboManager
    {
        private List<PlatformCatLink> LoadTrimmedPlatformLinks(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay)
        {
            List<PlatformCatLink> links = new List<PlatformCatLink>();
            // A null playlist or catalog yields an empty list, which QueryMediaPlatforms turns
            // into an empty summary.
            if (pl == null || opened == null) return links;

            // A null set from AllowedCategoryIds means no prefix restriction for that kind,
            // because the permission check only filters on a non-null set.
            HashSet<string> allowedVod = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            HashSet<string> allowedSer = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            HashSet<string> allowedLive = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);

            HashSet<string> lockedVod = GetLockedCategoryIds(opened, "VOD", overlay);
            HashSet<string> lockedSer = GetLockedCategoryIds(opened, "SERIES", overlay);
            HashSet<string> lockedLive = GetLockedCategoryIds(opened, "LIVE", overlay);

            // Hidden ids are compared ignoring case, so an overlay entry "Abc" hides category
            // "abc".
            HashSet<string> hiddenVod = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "VOD_CATEGORY" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            HashSet<string> hiddenSer = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "SERIES_CATEGORY" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            HashSet<string> hiddenLive = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CATEGORY" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            // Rejects adult-looking names before any set lookup. Any kind other than VOD or SERIES
            // is checked against the LIVE sets. For example, kind "LIVE" with cid "12" in
            // hiddenLive returns false even if "12" is allowed.
            Func<string, string, string, bool> isCatPermitted = delegate (string kind, string cid, string rawName) {
                if (IsAdultText(rawName)) return false;
                if (kind == "VOD")
                {
                    if (opened.AdultVodCatIds.Contains(cid) || lockedVod.Contains(cid) || hiddenVod.Contains(cid)) return false;
                    if (allowedVod != null && !allowedVod.Contains(cid)) return false;
                }
                else if (kind == "SERIES")
                {
                    if (opened.AdultSeriesCatIds.Contains(cid) || lockedSer.Contains(cid) || hiddenSer.Contains(cid)) return false;
                    if (allowedSer != null && !allowedSer.Contains(cid)) return false;
                }
                else
                {
                    if (opened.AdultLiveCatIds.Contains(cid) || lockedLive.Contains(cid) || hiddenLive.Contains(cid)) return false;
                    if (allowedLive != null && !allowedLive.Contains(cid)) return false;
                }
                return true;
            };

            // Set only after a successful prepare, so a readable table with no usable rows still
            // returns an empty list instead of using the fallback.
            bool readFromSql = false;
            // The materialized SQLite table is read directly; custom provider overlays use the in-memory category list.
            if (!HasCustomCategoryOverlay(pl.id))
            {
                // The lock is held from prepare through finalize, so other code taking the same
                // lock cannot use DbHandle while the statement is stepping.
                lock (opened.QueryLock)
                {
                    IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, "SELECT platformId, kind, categoryId, genreName, rawName, itemCount FROM media_platform_cats");
                    if (stmt != IntPtr.Zero)
                    {
                        readFromSql = true;
                        try
                        {
                            // Any step result other than a row, whether done or an error, ends the
                            // loop quietly and keeps the links gathered so far.
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string platformId = NativeSqlite.ColString(stmt, 0);
                                // Upper-casing lets a stored "vod" match the permission check and
                                // the per-kind counters in QueryMediaPlatforms.
                                string rawKind = NativeSqlite.ColString(stmt, 1).ToUpperInvariant();
                                string cid = NativeSqlite.ColString(stmt, 2);
                                string genreName = NativeSqlite.ColString(stmt, 3);
                                string rawName = NativeSqlite.ColString(stmt, 4);
                                int itemCount = NativeSqlite.ColInt(stmt, 5);
                                // Rows with no items, no platform id or no category id never
                                // become links.
                                if (itemCount <= 0 || String.IsNullOrEmpty(platformId) || String.IsNullOrEmpty(cid)) continue;
                                if (!isCatPermitted(rawKind, cid, rawName)) continue;

                                // A stored genre name is used as is; an empty one is derived by
                                // ClassifyPlatformGenre from the raw name and kind.
                                links.Add(new PlatformCatLink
                                {
                                    PlatformId = platformId,
                                    Kind = rawKind,
                                    CategoryId = cid,
                                    GenreName = String.IsNullOrEmpty(genreName) ? ClassifyPlatformGenre(rawName, rawKind) : genreName,
                                    RawName = rawName,
                                    ItemCount = itemCount
                                });
                            }
                        }
                        finally
                        {
                            // Runs even if stepping or the permission check throws, so the
                            // statement is always released while the lock is still held.
                            NativeSqlite.sqlite3_finalize(stmt);
                        }
                    }
                }
            }

            // When the table was read, the category-list fallback below is never consulted.
            if (readFromSql) return links;

            // Fallback when the platform table cannot be read: regex-match the category list once and keep only browseable categories.
            List<MediaCategoryEntity> cats = (HasCustomCategoryOverlay(pl.id) && _catOverlays.TryGetValue(pl.id, out List<MediaCategoryEntity> ov) && ov != null) ? ov : opened.AllCategories;
            // Keys look like "p1|VOD|7" and ignore case, so duplicate category entries produce at
            // most one link per platform.
            HashSet<string> seenPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MediaCategoryEntity c in cats)
            {
                if (c == null || c.isAdult || c.itemCount <= 0 || String.IsNullOrWhiteSpace(c.name)) continue;
                // A missing kind counts as LIVE; any kind outside the three is dropped before the
                // permission check.
                string kind = (c.kind ?? "LIVE").ToUpperInvariant();
                if (kind != "VOD" && kind != "SERIES" && kind != "LIVE") continue;
                if (!isCatPermitted(kind, c.categoryId, c.name)) continue;

                // Every matching pattern adds a link, so one category can appear under several
                // platforms.
                foreach (PlatformDef pdef in MediaPlatformDefs)
                {
                    if (!pdef.Pattern.IsMatch(c.name)) continue;
                    string key = pdef.Id + "|" + kind + "|" + c.categoryId;
                    if (!seenPairs.Add(key)) continue;
                    links.Add(new PlatformCatLink
                    {
                        PlatformId = pdef.Id,
                        Kind = kind,
                        CategoryId = c.categoryId,
                        GenreName = ClassifyPlatformGenre(c.name, kind),
                        RawName = c.name,
                        ItemCount = c.itemCount
                    });
                }
            }
            return links;
        }

        /// <summary>
        /// Returns an empty list when the playlist has no opened catalog or no permitted links;
        /// otherwise one summary per platform with a positive total.
        /// </summary>
        public List<MediaPlatformSummaryDto> QueryMediaPlatforms(PlaylistEntity pl, PlaylistUserOverlay overlay)
        {
            OpenedCatalogDb opened = GetOpened(pl);
            if (opened == null) return new List<MediaPlatformSummaryDto>();

            List<PlatformCatLink> links = LoadTrimmedPlatformLinks(pl, opened, overlay);
            if (links.Count == 0) return new List<MediaPlatformSummaryDto>();

            // Definition ids must be unique ignoring case, since ToDictionary throws on a
            // duplicate key.
            Dictionary<string, PlatformDef> platformById = MediaPlatformDefs.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, MediaPlatformSummaryDto> byId = new Dictionary<string, MediaPlatformSummaryDto>(StringComparer.OrdinalIgnoreCase);

            foreach (PlatformCatLink p in links)
            {
                MediaPlatformSummaryDto pd;
                if (!byId.TryGetValue(p.PlatformId, out pd))
                {
                    // A platform id with no definition still gets a summary: its id serves as name
                    // and logo key, the color is white and the sort order is 99.
                    platformById.TryGetValue(p.PlatformId, out PlatformDef def);
                    pd = new MediaPlatformSummaryDto
                    {
                        platformId = p.PlatformId,
                        name = def?.Name ?? p.PlatformId,
                        brandColor = def?.BrandColor ?? "#FFFFFF",
                        logoKey = def?.LogoKey ?? p.PlatformId,
                        sortOrder = def?.Order ?? 99
                    };
                    byId[p.PlatformId] = pd;
                }

                // A link whose kind is not one of the three adds nothing, so such a platform can
                // end with a zero total.
                if (p.Kind == "VOD") pd.movieCount += p.ItemCount;
                else if (p.Kind == "SERIES") pd.seriesCount += p.ItemCount;
                else if (p.Kind == "LIVE") pd.liveCount += p.ItemCount;

                // The total is recomputed after each link so it always equals the sum of the three
                // counters.
                pd.totalCount = pd.movieCount + pd.seriesCount + pd.liveCount;
            }

            // Platforms with any movies or series come before live-only ones, then ascending
            // sortOrder. For example, live-only A with order 1 and B with 3 movies and order 5
            // list as B, then A.
            return byId.Values.Where(p => p.totalCount > 0).OrderBy(p => ((p.movieCount + p.seriesCount > 0) ? 0 : 1)).ThenBy(p => p.sortOrder).ToList();
        }

        // Genre display: normalizes Arabic and English labels while rejecting numeric-only buckets.
        private static string NormalizeSeriesGenreToken(string raw)
        {
            // Labels shorter than 2 or longer than 34 characters after trimming return an empty
            // string.
            string t = (raw ?? "").Trim();
            if (t.Length < 2 || t.Length > 34) return "";
            // A purely numeric label such as "123" is not a genre and returns an empty string.
            if (t.All(char.IsDigit)) return "";

            // English labels must match exactly after lower-casing, while Arabic labels match by
            // substring. The first matching rule wins, so the order of the checks decides labels
            // that match several rules, and "soap" maps to Drama just as "drama" does.
            string label = t.ToLowerInvariant();
            if (label == "sci-fi" || label == "science fiction" || label == "sci-fi & fantasy" || label.Contains("خيال علمي") || label.Contains("فانتازيا")) return "Sci-Fi & Fantasy";
            if (label == "action" || label == "adventure" || label == "action & adventure" || label.Contains("حركة") || label.Contains("مغامر") || label.Contains("اكشن") || label.Contains("أكشن")) return "Action & Adventure";
            if (label == "war" || label == "politics" || label == "war & politics" || label.Contains("حرب") || label.Contains("سياس")) return "War & Politics";
            if (label == "kids" || label == "children" || label == "family" || label.Contains("أطفال") || label.Contains("اطفال") || label.Contains("عائل")) return "Kids & Family";
            if (label == "docu" || label == "documentary" || label.Contains("وثائق")) return "Documentary";
            if (label == "stand-up" || label == "stand up") return "Stand-Up Comedy";
            if (label == "drama" || label.Contains("دراما")) return "Drama";
            if (label == "crime" || label.Contains("جريم")) return "Crime";
            if (label == "comedy" || label.Contains("كوميد")) return "Comedy";
            if (label == "mystery" || label.Contains("غموض")) return "Mystery";
            if (label == "animation" || label.Contains("رسوم") || label.Contains("انمي") || label.Contains("أنمي")) return "Animation";
            if (label == "reality" || label.Contains("واقع")) return "Reality";
            if (label == "horror" || label.Contains("رعب")) return "Horror";
            if (label == "thriller" || label.Contains("إثارة") || label.Contains("اثارة") || label.Contains("تشويق")) return "Thriller";
            if (label == "romance" || label.Contains("رومانس")) return "Romance";
            if (label == "western" || label.Contains("غربي")) return "Western";
            if (label == "history" || label.Contains("تاريخ")) return "History";
            if (label == "soap" || label.Contains("تلفزيون") || label.Contains("صابون")) return "Drama";
            if (label == "talk" || label.Contains("حوار") || label.Contains("برامج")) return "Talk & Variety";
            if (label == "news" || label.Contains("أخبار") || label.Contains("اخبار")) return "News";
            if (label == "music" || label.Contains("موسيق")) return "Music";
            if (label == "fantasy" || label.Contains("خيال")) return "Sci-Fi & Fantasy";
            // Unmatched labels are title-cased from the lower-cased form, so "FILM NOIR" becomes
            // "Film Noir".
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(label);
        }
    }
}

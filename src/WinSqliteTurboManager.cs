/*
 * Manages read-only SQLite catalog files for playlists, kept in a "turbo_dbs" folder under the app
 * data root, plus optional per-playlist category overlays saved as JSON files beside them. A
 * catalog arrives in one of two ways: it is downloaded (in parallel byte ranges or as a single
 * stream, gzip or raw), or it is written from entity lists into a new database. Either way it is
 * first written under a temporary name, checked for the SQLite header, moved into place and
 * mounted. Mounting reads the meta, URL prefix and category tables into an OpenedCatalogDb and
 * caches it in _openDbs, disposing any earlier entry for that key. Lookups turn a playlist into a
 * key (custom key, else server code, else id) and mount the file on first use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RendaTia {
    public partial class WinSqliteTurboManager {
        /// <summary>
        /// Holds both the .db catalogs and the cat_overlay_&lt;id&gt;.json files; the constructor
        /// creates it if absent.
        /// </summary>
        private readonly string _dbFolder;
        /// <summary>
        /// Shared client for the HEAD probe and every GET issued during downloads.
        /// </summary>
        private readonly HttpClient _bulkHttp;
        /// <summary>
        /// Mounted catalogs by key, compared case-insensitively; an entry whose DbHandle is
        /// IntPtr.Zero counts as not mounted, so lookups remount the file.
        /// </summary>
        private readonly ConcurrentDictionary<string, OpenedCatalogDb> _openDbs = new ConcurrentDictionary<string, OpenedCatalogDb>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Category lists that replace a catalog's own categories in GetTotalCounts, keyed by
        /// playlist id; only positive ids with non-empty lists are stored.
        /// </summary>
        private readonly ConcurrentDictionary<long, List<MediaCategoryEntity>> _catOverlays = new ConcurrentDictionary<long, List<MediaCategoryEntity>>();

        public WinSqliteTurboManager(string appDataRoot, HttpClient bulkHttp) {
            _dbFolder = Path.Combine(appDataRoot, "turbo_dbs");
            Directory.CreateDirectory(_dbFolder);
            _bulkHttp = bulkHttp;

            // Reloads persisted overlays: a file named cat_overlay_42.json maps to playlist 42,
            // while suffixes that don't parse or aren't positive are skipped, as are null or empty
            // lists. The single catch stops the whole loop, so after an unreadable file, any
            // overlays not yet read stay unloaded.
            try {
                // The 32 MB JSON limit matches the one used when SetCustomCategoryOverlay writes
                // these files.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                foreach (var f in Directory.GetFiles(_dbFolder, "cat_overlay_*.json")) {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (long.TryParse(name.Substring("cat_overlay_".Length), out long pid) && pid > 0L) {
                        var list = ser.Deserialize<List<MediaCategoryEntity>>(File.ReadAllText(f, Encoding.UTF8));
                        if (list != null && list.Count > 0) _catOverlays[pid] = list;
                    }
                }
            } catch { }
        }

        /// <summary>
        /// True only for a positive id that has a non-empty overlay in memory; files on disk are
        /// not consulted.
        /// </summary>
        public bool HasCustomCategoryOverlay(long playlistId) =>
            playlistId > 0L && _catOverlays.TryGetValue(playlistId, out var list) && list != null && list.Count > 0;

        /// <summary>
        /// Non-positive ids are ignored. A null or empty list clears the overlay both in memory and
        /// on disk. Otherwise the caller's list reference is stored, so later changes to that list
        /// show up in counts. With persist false, only memory changes, and any older file stays and
        /// is loaded again on the next start.
        /// </summary>
        public void SetCustomCategoryOverlay(long playlistId, List<MediaCategoryEntity> items, bool persist) {
            if (playlistId <= 0L) return;
            string overlayFile = Path.Combine(_dbFolder, $"cat_overlay_{playlistId}.json");
            if (items == null || items.Count == 0) {
                _catOverlays.TryRemove(playlistId, out _);
                // File errors are swallowed; the in-memory entry is already gone by then.
                try { if (File.Exists(overlayFile)) File.Delete(overlayFile); } catch { }
                return;
            }
            _catOverlays[playlistId] = items;
            if (persist) {
                try {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                    // Write failures are swallowed, leaving the in-memory overlay in place without
                    // a file behind it.
                    File.WriteAllText(overlayFile, ser.Serialize(items), Encoding.UTF8);
                } catch { }
            }
        }

        /// <summary>
        /// Same effect as passing an empty list to SetCustomCategoryOverlay: memory entry removed
        /// first, then the file, with file errors ignored.
        /// </summary>
        public void ClearCustomCategoryOverlay(long playlistId) {
            if (playlistId <= 0L) return;
            _catOverlays.TryRemove(playlistId, out _);
            try {
                string overlayFile = Path.Combine(_dbFolder, $"cat_overlay_{playlistId}.json");
                if (File.Exists(overlayFile)) File.Delete(overlayFile);
            } catch { }
        }

        /// <summary>
        /// Key priority: the custom key (trimmed, lower-cased, no prefix), else "sc_" plus the
        /// server code, else "pl_" plus the id. For example, server code " ABC " gives "sc_abc",
        /// and id 7 with neither gives "pl_7". GetOpened repeats these rules inline.
        /// </summary>
        public static string DbKeyForPlaylist(PlaylistEntity pl) {
            if (pl == null) return "";
            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) return pl.customTurboKey.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(pl.serverCode)) return "sc_" + pl.serverCode.Trim().ToLowerInvariant();
            return "pl_" + pl.id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects keys that resolve outside the folder by comparing full paths,
        /// case-insensitively, against the folder path plus a trailing separator. For example,
        /// "..\x" resolves to the parent folder and throws ArgumentException, while an empty key
        /// yields ".db" inside the folder.
        /// </summary>
        public string DbFilePath(string key) {
            string path = Path.Combine(_dbFolder, key + ".db");
            string baseDir = Path.GetFullPath(_dbFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Catalog key does not resolve to a file in the database folder.", nameof(key));
            return path;
        }

        /// <summary>
        /// The custom key is used only when a live mount exists or its file passes
        /// IsValidSqliteFile; otherwise lookup falls to the server-code or id key. Returns null
        /// when no valid file exists. If the custom file is valid but MountDbFile returns null,
        /// that null is returned without trying the other key.
        /// </summary>
        public OpenedCatalogDb GetOpened(PlaylistEntity pl) {
            if (pl == null) return null;
            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) {
                string cKey = pl.customTurboKey.Trim().ToLowerInvariant();
                if (_openDbs.TryGetValue(cKey, out var openedC) && openedC.DbHandle != IntPtr.Zero) return openedC;
                string cFile = DbFilePath(cKey);
                if (IsValidSqliteFile(cFile)) return MountDbFile(cKey, cFile);
            }
            string key = !string.IsNullOrWhiteSpace(pl.serverCode) ? "sc_" + pl.serverCode.Trim().ToLowerInvariant() : "pl_" + pl.id.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(key)) return null;
            if (_openDbs.TryGetValue(key, out var opened) && opened.DbHandle != IntPtr.Zero) return opened;
            string dbFile = DbFilePath(key);
            return IsValidSqliteFile(dbFile) ? MountDbFile(key, dbFile) : null;
        }

        /// <summary>
        /// For EPG, a custom catalog is used only if its key starts with "cust_" and it reports
        /// EpgCount above zero. Otherwise the server-code catalog is used when its file is valid,
        /// and last of all GetOpened, which may try the custom key again.
        /// </summary>
        public OpenedCatalogDb GetOpenedForEpg(PlaylistEntity pl) {
            if (pl == null) return null;
            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) {
                string ck = pl.customTurboKey.Trim().ToLowerInvariant();
                if (ck.StartsWith("cust_")) {
                    OpenedCatalogDb co = null;
                    if (_openDbs.TryGetValue(ck, out var o) && o.DbHandle != IntPtr.Zero) co = o;
                    else { string cf = DbFilePath(ck); if (IsValidSqliteFile(cf)) co = MountDbFile(ck, cf); }
                    if (co != null && co.EpgCount > 0) return co;
                }
            }
            if (!string.IsNullOrWhiteSpace(pl.serverCode)) {
                string sck = "sc_" + pl.serverCode.Trim().ToLowerInvariant();
                if (_openDbs.TryGetValue(sck, out var so) && so.DbHandle != IntPtr.Zero) return so;
                string scf = DbFilePath(sck);
                if (IsValidSqliteFile(scf)) return MountDbFile(sck, scf);
            }
            return GetOpened(pl);
        }

        /// <summary>
        /// Acts only on keys that start with "cust_" after trimming and lower-casing, so "sc_" and
        /// "pl_" catalogs can't be removed here. The mount is disposed before its file is deleted;
        /// delete errors are swallowed.
        /// </summary>
        public void RemoveCustomDb(string customKey) {
            if (string.IsNullOrWhiteSpace(customKey)) return;
            string k = customKey.Trim().ToLowerInvariant();
            if (!k.StartsWith("cust_")) return;
            if (_openDbs.TryRemove(k, out var opened)) opened.Dispose();
            try { string db = DbFilePath(k); if (File.Exists(db)) File.Delete(db); } catch { }
        }

        /// <summary>
        /// Valid means the file exists, is at least 4096 bytes long, and its first 16 bytes equal
        /// the SQLite 3 header string, including its trailing NUL. Any I/O exception counts as
        /// invalid.
        /// </summary>
        public bool IsValidSqliteFile(string path) {
            try {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < 4096) return false;
                var header = new byte[16];
                using (var fs = File.OpenRead(path)) {
                     if (fs.Read(header, 0, 16) != 16) return false;
                }
                return Encoding.ASCII.GetString(header) == "SQLite format 3\0";
            } catch { return false; }
        }

        /// <summary>
        /// Opens the file read-only with SQLITE_OPEN_NOMUTEX, so one handle must not be used by two
        /// threads at the same time. Returns null if the open fails or the schema is rejected.
        /// </summary>
        public OpenedCatalogDb MountDbFile(string key, string dbFile) {
            if (NativeSqlite.sqlite3_open_v2(NativeSqlite.ToUtf8Null(dbFile), out IntPtr db, NativeSqlite.SQLITE_OPEN_READONLY | NativeSqlite.SQLITE_OPEN_NOMUTEX, IntPtr.Zero) != NativeSqlite.SQLITE_OK)
                return null;

            NativeSqlite.Exec(db, "PRAGMA temp_store = MEMORY; PRAGMA mmap_size = 67108864; PRAGMA cache_size = -16384;"); // 64MB mmap / 16MB cache

            long builtAt = 0L;
            int schema = 0;
            int epgCount = 0;

            // Unknown meta keys are ignored and values that don't parse stay 0. If Prepare yields
            // no statement, builtAt, schema and epgCount all remain 0.
            var stmt = NativeSqlite.Prepare(db, "SELECT k, v FROM meta");
            if (stmt != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW) {
                    string k = NativeSqlite.ColString(stmt, 0);
                    string v = NativeSqlite.ColString(stmt, 1);
                    if (k == "schema_version") int.TryParse(v, out schema);
                    else if (k == "built_at") long.TryParse(v, out builtAt);
                    else if (k == "epg_count") int.TryParse(v, out epgCount);
                }
                NativeSqlite.sqlite3_finalize(stmt);
            }

            // A catalog reporting schema_version 2 is closed and rejected. Any other value passes,
            // including 0 when the meta table or its row is absent.
            if (schema == 2) {
                NativeSqlite.sqlite3_close_v2(db);
                return null;
            }

            // Turns url_dict rows into an array indexed by id, padding gaps with "". For example,
            // rows with ids 0 and 3 give ["p0", "", "", "p3"].
            var dictList = new List<string>();
            var dictStmt = NativeSqlite.Prepare(db, "SELECT id, prefix FROM url_dict ORDER BY id ASC");
            if (dictStmt != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(dictStmt) == NativeSqlite.SQLITE_ROW) {
                    int id = NativeSqlite.ColInt(dictStmt, 0);
                    string pref = NativeSqlite.ColString(dictStmt, 1);
                    while (dictList.Count <= id) dictList.Add("");
                    dictList[id] = pref;
                }
                NativeSqlite.sqlite3_finalize(dictStmt);
            }

            var opened = new OpenedCatalogDb {
                Key = key, FilePath = dbFile, DbHandle = db, BuiltAt = builtAt, EpgCount = epgCount,
                UrlDict = dictList.ToArray()
            };

            // Rows come in sortOrder, then name order, so AllCategories keeps that order. An empty
            // kind becomes LIVE, and rows missing an id or a name are skipped. A category is adult
            // if its column is nonzero or IsAdultText accepts its name. Any kind other than VOD or
            // SERIES goes into the live maps.
            var catStmt = NativeSqlite.Prepare(db, "SELECT kind, categoryId, name, prefix, sortOrder, isAdult, itemCount FROM categories ORDER BY sortOrder ASC, name ASC");
            if (catStmt != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(catStmt) == NativeSqlite.SQLITE_ROW) {
                    string kind = NativeSqlite.ColString(catStmt, 0); if (string.IsNullOrEmpty(kind)) kind = "LIVE";
                    string cid = NativeSqlite.ColString(catStmt, 1);
                    string name = NativeSqlite.ColString(catStmt, 2);
                    if (string.IsNullOrEmpty(cid) || string.IsNullOrEmpty(name)) continue;
                    string prefix = NativeSqlite.ColString(catStmt, 3);
                    int sort = NativeSqlite.ColInt(catStmt, 4);
                    bool adult = NativeSqlite.ColInt(catStmt, 5) != 0 || IsAdultText(name);
                    int itemCount = NativeSqlite.ColInt(catStmt, 6);
                    opened.AllCategories.Add(new MediaCategoryEntity { categoryId = cid, name = name, kind = kind, prefix = prefix, sortOrder = sort, isAdult = adult, itemCount = itemCount });
                    if (kind == "VOD") {
                        opened.VodCatNames[cid] = name;
                        if (adult) opened.AdultVodCatIds.Add(cid);
                    } else if (kind == "SERIES") {
                        opened.SeriesCatNames[cid] = name;
                        if (adult) opened.AdultSeriesCatIds.Add(cid);
                    } else {
                        opened.LiveCatNames[cid] = name;
                        if (adult) opened.AdultLiveCatIds.Add(cid);
                    }
                }
                NativeSqlite.sqlite3_finalize(catStmt);
            }

            // A previous mount under the same key is removed and disposed before the new one is
            // stored.
            if (_openDbs.TryRemove(key, out var oldM)) oldM.Dispose();
            _openDbs[key] = opened;
            return opened;
        }

        /// <summary>
        /// A server code starting with "cust_" (after trim and lower-casing) is used as the key
        /// itself; any other code gets the "sc_" prefix. URLs are tried in order and the first one
        /// that mounts is returned; null means every candidate failed.
        /// </summary>
        public async Task<OpenedCatalogDb> DownloadAndMountTurboDbAsync(string serverCode, List<string> candidateUrls, Action<string> onProgress) {
            string scL = serverCode.Trim().ToLowerInvariant();
            string key = scL.StartsWith("cust_") ? scL : "sc_" + scL;
            string destDb = DbFilePath(key);
            string tmpGz = destDb + ".gz.tmp";
            string tmpDb = destDb + ".tmp";

            foreach (string url in candidateUrls) {
                if (string.IsNullOrWhiteSpace(url)) continue;
                try {
                    onProgress?.Invoke("Turbo DB: Accelerating multi-connection download…");
                    bool got = await DownloadParallelOrStreamAsync(url, tmpGz, onProgress);
                    if (!got || !File.Exists(tmpGz)) continue;

                    onProgress?.Invoke("Turbo DB: Mounting high-speed catalog…");
                    using (FileStream fsIn = File.OpenRead(tmpGz)) {
                        // Gzip is detected by its magic bytes 1F 8B. Anything else is copied
                        // unchanged, so an uncompressed database is accepted as well.
                        byte[] preHeader = new byte[2];
                        int n = fsIn.Read(preHeader, 0, 2);
                        fsIn.Position = 0;

                        using (FileStream fsOut = File.Create(tmpDb)) {
                            if (n == 2 && preHeader[0] == 0x1F && preHeader[1] == 0x8B) {
                                using (var gz = new GZipStream(fsIn, CompressionMode.Decompress)) {
                                    await gz.CopyToAsync(fsOut, 262144);
                                }
                            } else {
                                await fsIn.CopyToAsync(fsOut, 262144);
                            }
                        }
                    }
                    try { File.Delete(tmpGz); } catch { }

                    // If the result is not a valid SQLite file, the loop moves on to the next URL;
                    // tmpDb is left behind and recreated by the next attempt's File.Create.
                    if (IsValidSqliteFile(tmpDb)) {
                        // The cached mount is disposed before the file beneath it is deleted and
                        // replaced.
                        if (_openDbs.TryRemove(key, out var old)) old.Dispose();
                        if (File.Exists(destDb)) File.Delete(destDb);
                        File.Move(tmpDb, destDb);
                        return MountDbFile(key, destDb);
                    }
                } catch {
                    try { if (File.Exists(tmpGz)) File.Delete(tmpGz); } catch { }
                    try { if (File.Exists(tmpDb)) File.Delete(tmpDb); } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// The HEAD probe learns the total length and whether "bytes" ranges are advertised.
        /// Identity encoding keeps Content-Length equal to the raw byte count. A failed probe
        /// leaves -1 and false, which forces the single-stream path.
        /// </summary>
        private async Task<bool> DownloadParallelOrStreamAsync(string url, string outFile, Action<string> onProgress) {
            long totalLen = -1; bool acceptsRanges = false;
            try {
                using (var headReq = new HttpRequestMessage(HttpMethod.Head, url)) {
                    headReq.Headers.TryAddWithoutValidation("User-Agent", CloudAndIptvManager.DefaultIptvUserAgent);
                    headReq.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                    using (var headResp = await _bulkHttp.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead)) {
                        if (headResp.IsSuccessStatusCode) {
                            totalLen = headResp.Content.Headers.ContentLength ?? -1;
                            acceptsRanges = headResp.Headers.AcceptRanges.Contains("bytes");
                        }
                    }
                }
            } catch { }

            // Parallel ranges are used only when the server advertised byte ranges and the file is
            // over 2 MB. Otherwise, or when any part fails or throws, control falls through to the
            // single-stream download below.
            if (acceptsRanges && totalLen > 2 * 1024 * 1024) {
                // Eight ranges of totalLen / 8 bytes each, with the last range taking the
                // remainder and end offsets inclusive. For example, 10,000,003 bytes gives a chunk
                // of 1,250,000; part 0 covers 0–1,249,999 and part 7 covers 8,750,000–10,000,002.
                int parts = 8;
                long chunk = totalLen / parts;
                string[] partFiles = new string[parts];
                // Shared by all part tasks and only changed through Interlocked.Add, so the
                // running total stays exact.
                long completedBytes = 0;

                var tasks = new Task<bool>[parts];
                for (int i = 0; i < parts; i++) {
                    // A per-iteration copy, so each lambda keeps its own index.
                    int idx = i;
                    long start = idx * chunk;
                    long end = (idx == parts - 1) ? totalLen - 1 : ((idx + 1) * chunk - 1);
                    partFiles[idx] = outFile + ".p" + idx;

                    tasks[idx] = Task.Run(async () => {
                        try {
                            using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                                req.Headers.TryAddWithoutValidation("User-Agent", CloudAndIptvManager.DefaultIptvUserAgent);
                                req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                                req.Headers.Range = new RangeHeaderValue(start, end);
                                using (var resp = await _bulkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead)) {
                                    // A server that ignores Range and answers 200 fails this part,
                                    // which sends the whole download to the fallback.
                                    if (resp.StatusCode != HttpStatusCode.PartialContent) return false;
                                    using (var ns = await resp.Content.ReadAsStreamAsync())
                                    using (var fs = File.Create(partFiles[idx])) {
                                        var buf = new byte[131072];
                                        int r;
                                        while ((r = await ns.ReadAsync(buf, 0, buf.Length)) > 0) {
                                            await fs.WriteAsync(buf, 0, r);
                                            long cSum = Interlocked.Add(ref completedBytes, r);
                                            // The percentage is the running total times 100 over
                                            // totalLen, reported only at multiples of 12 (0, 12, …
                                            // 96). Because the check runs after each read, a value
                                            // can be reported several times: 3,000,000 of
                                            // 10,000,000 gives 30 and is skipped, while 1,200,000
                                            // gives 12 and is reported.
                                            int pct = (int)(cSum * 100 / totalLen);
                                            if (pct % 12 == 0) onProgress?.Invoke($"Turbo Sync: {pct}%");
                                        }
                                    }
                                }
                            }
                            return true;
                        } catch { return false; }
                    });
                }

                // Parts are merged strictly in index order, which rebuilds the original byte order
                // whatever order the tasks finished in.
                bool[] results = await Task.WhenAll(tasks);
                if (results.All(ok => ok)) {
                    using (var merged = File.Create(outFile)) {
                        for (int i = 0; i < parts; i++) {
                            using (var pf = File.OpenRead(partFiles[i])) await pf.CopyToAsync(merged, 262144);
                            try { File.Delete(partFiles[i]); } catch { }
                        }
                    }
                    return true;
                } else {
                    // If any part failed, all part files are deleted and control continues to the
                    // single-stream request below.
                    for (int i = 0; i < parts; i++) { try { if (File.Exists(partFiles[i])) File.Delete(partFiles[i]); } catch { } }
                }
            }

            // Single-stream fallback: a non-success status returns false, and exceptions propagate
            // to the caller's catch. The final check treats a file of 512 bytes or less as a
            // failure.
            using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                req.Headers.TryAddWithoutValidation("User-Agent", CloudAndIptvManager.DefaultIptvUserAgent);
                req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                using (var resp = await _bulkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead)) {
                    if (!resp.IsSuccessStatusCode) return false;
                    using (var ns = await resp.Content.ReadAsStreamAsync())
                    using (var merged = File.Create(outFile)) {
                        await ns.CopyToAsync(merged, 262144);
                    }
                }
            }
            return new FileInfo(outFile).Length > 512;
        }

        /// <summary>
        /// Writes into a ".building" file, using the tables and meta rows that MountDbFile reads,
        /// then moves it over the final path and mounts it. Throws if the file can't be created.
        /// </summary>
        public OpenedCatalogDb BuildLocalSqliteCatalog(string key, List<MediaCategoryEntity> categories, List<LiveChannelEntity> live, List<VodMovieEntity> movies, List<SeriesEntity> series, List<EpgProgramEntity> epg) {
            string destDb = DbFilePath(key);
            string tmpDb = destDb + ".building";
            // Removes a leftover from an earlier build that failed before its move.
            if (File.Exists(tmpDb)) File.Delete(tmpDb);

            if (NativeSqlite.sqlite3_open_v2(NativeSqlite.ToUtf8Null(tmpDb), out IntPtr wdb, NativeSqlite.SQLITE_OPEN_READWRITE | NativeSqlite.SQLITE_OPEN_CREATE | NativeSqlite.SQLITE_OPEN_NOMUTEX, IntPtr.Zero) != NativeSqlite.SQLITE_OK)
                throw new InvalidOperationException("Failed to create local SQLite catalog.");

            try {
                // Synchronous writes are off and the journal is kept in memory to speed bulk
                // inserts. Every insert runs inside the single transaction opened here and
                // committed after the indexes.
                NativeSqlite.Exec(wdb, @"
                    PRAGMA synchronous = OFF;
                    PRAGMA journal_mode = MEMORY;
                    CREATE TABLE meta (k TEXT PRIMARY KEY, v TEXT);
                    CREATE TABLE url_dict (id INTEGER PRIMARY KEY, prefix TEXT);
                    CREATE TABLE categories (kind TEXT, categoryId TEXT, name TEXT, prefix TEXT, sortOrder INTEGER, isAdult INTEGER, itemCount INTEGER);
                    CREATE TABLE live_channels (streamId TEXT, num INTEGER, name TEXT, logo TEXT, categoryId TEXT, epgId TEXT, catchupDays INTEGER, relPath TEXT);
                    CREATE TABLE vod_movies (streamId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, ext TEXT, tmdbId INTEGER, rating10 INTEGER, addedAt INTEGER, relPath TEXT);
                    CREATE TABLE tv_series (seriesId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, tmdbId INTEGER, rating10 INTEGER, genres TEXT, lastModified INTEGER);
                    CREATE TABLE epg_programs (channelEpgId TEXT, startEpochSec INTEGER, endEpochSec INTEGER, title TEXT, description TEXT);
                    BEGIN TRANSACTION;
                ");

                // The meta rows record schema version 3, the build time and the programme count,
                // which MountDbFile reads back as EpgCount.
                long builtAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                NativeSqlite.Exec(wdb, $"INSERT INTO meta VALUES ('schema_version','3'),('built_at','{builtAt}');");
                var metaStmt = NativeSqlite.Prepare(wdb, "INSERT INTO meta VALUES ('epg_count',?)");
                NativeSqlite.sqlite3_bind_int64(metaStmt, 1, epg.Count);
                NativeSqlite.sqlite3_step(metaStmt);
                NativeSqlite.sqlite3_finalize(metaStmt);

                // Each insert statement is prepared once, then reset and rebound for every row.
                var catStmt = NativeSqlite.Prepare(wdb, "INSERT INTO categories VALUES (?,?,?,?,?,?,?)");
                foreach (var c in categories) {
                    NativeSqlite.sqlite3_reset(catStmt);
                    NativeSqlite.BindText(catStmt, 1, c.kind);
                    NativeSqlite.BindText(catStmt, 2, c.categoryId);
                    NativeSqlite.BindText(catStmt, 3, c.name);
                    NativeSqlite.BindText(catStmt, 4, c.prefix);
                    NativeSqlite.sqlite3_bind_int64(catStmt, 5, c.sortOrder);
                    NativeSqlite.sqlite3_bind_int64(catStmt, 6, c.isAdult ? 1 : 0);
                    NativeSqlite.sqlite3_bind_int64(catStmt, 7, c.itemCount);
                    NativeSqlite.sqlite3_step(catStmt);
                }
                NativeSqlite.sqlite3_finalize(catStmt);

                var liveStmt = NativeSqlite.Prepare(wdb, "INSERT INTO live_channels VALUES (?,?,?,?,?,?,?,?)");
                foreach (var l in live) {
                    NativeSqlite.sqlite3_reset(liveStmt);
                    NativeSqlite.BindText(liveStmt, 1, l.streamId);
                    NativeSqlite.sqlite3_bind_int64(liveStmt, 2, l.num);
                    NativeSqlite.BindText(liveStmt, 3, l.name);
                    NativeSqlite.BindText(liveStmt, 4, l.logoUrl);
                    NativeSqlite.BindText(liveStmt, 5, l.categoryId);
                    NativeSqlite.BindText(liveStmt, 6, l.epgChannelId);
                    NativeSqlite.sqlite3_bind_int64(liveStmt, 7, l.catchupDays);
                    // The streamUrl value is stored in the relPath column; live_channels has no
                    // other URL column.
                    NativeSqlite.BindText(liveStmt, 8, l.streamUrl);
                    NativeSqlite.sqlite3_step(liveStmt);
                }
                NativeSqlite.sqlite3_finalize(liveStmt);

                var vodStmt = NativeSqlite.Prepare(wdb, "INSERT INTO vod_movies VALUES (?,?,?,?,?,?,?,?,?,?,?)");
                foreach (var m in movies) {
                    NativeSqlite.sqlite3_reset(vodStmt);
                    NativeSqlite.BindText(vodStmt, 1, m.streamId);
                    NativeSqlite.BindText(vodStmt, 2, m.name);
                    NativeSqlite.BindText(vodStmt, 3, m.cleanTitle);
                    NativeSqlite.BindText(vodStmt, 4, m.year);
                    NativeSqlite.BindText(vodStmt, 5, m.posterUrl);
                    NativeSqlite.BindText(vodStmt, 6, m.categoryId);
                    NativeSqlite.BindText(vodStmt, 7, m.containerExtension);
                    NativeSqlite.sqlite3_bind_int64(vodStmt, 8, m.tmdbId ?? 0);
                    // Ratings are stored as integer tenths: 7.46 becomes 74.6, which rounds to 75.
                    NativeSqlite.sqlite3_bind_int64(vodStmt, 9, (long)Math.Round(m.rating * 10));
                    NativeSqlite.sqlite3_bind_int64(vodStmt, 10, m.addedAt);
                    NativeSqlite.BindText(vodStmt, 11, m.streamUrl);
                    NativeSqlite.sqlite3_step(vodStmt);
                }
                NativeSqlite.sqlite3_finalize(vodStmt);

                var serStmt = NativeSqlite.Prepare(wdb, "INSERT INTO tv_series VALUES (?,?,?,?,?,?,?,?,?,?)");
                foreach (var s in series) {
                    NativeSqlite.sqlite3_reset(serStmt);
                    NativeSqlite.BindText(serStmt, 1, s.seriesId);
                    NativeSqlite.BindText(serStmt, 2, s.name);
                    NativeSqlite.BindText(serStmt, 3, s.cleanTitle);
                    NativeSqlite.BindText(serStmt, 4, s.year);
                    NativeSqlite.BindText(serStmt, 5, s.posterUrl);
                    NativeSqlite.BindText(serStmt, 6, s.categoryId);
                    NativeSqlite.sqlite3_bind_int64(serStmt, 7, s.tmdbId ?? 0);
                    NativeSqlite.sqlite3_bind_int64(serStmt, 8, (long)Math.Round(s.rating * 10));
                    NativeSqlite.BindText(serStmt, 9, s.genres);
                    NativeSqlite.sqlite3_bind_int64(serStmt, 10, s.lastModified);
                    NativeSqlite.sqlite3_step(serStmt);
                }
                NativeSqlite.sqlite3_finalize(serStmt);

                var epgStmt = NativeSqlite.Prepare(wdb, "INSERT INTO epg_programs VALUES (?,?,?,?,?)");
                foreach (var p in epg) {
                    NativeSqlite.sqlite3_reset(epgStmt);
                    NativeSqlite.BindText(epgStmt, 1, p.channelEpgId);
                    NativeSqlite.sqlite3_bind_int64(epgStmt, 2, p.startEpochSec);
                    NativeSqlite.sqlite3_bind_int64(epgStmt, 3, p.endEpochSec);
                    NativeSqlite.BindText(epgStmt, 4, p.title);
                    NativeSqlite.BindText(epgStmt, 5, p.description);
                    NativeSqlite.sqlite3_step(epgStmt);
                }
                NativeSqlite.sqlite3_finalize(epgStmt);

                // Indexes are built after all rows are loaded, then the transaction commits.
                NativeSqlite.Exec(wdb, @"
                    CREATE INDEX idx_live_cat ON live_channels(categoryId);
                    CREATE INDEX idx_vod_cat ON vod_movies(categoryId);
                    CREATE INDEX idx_vod_clean ON vod_movies(cleanTitle COLLATE NOCASE);
                    CREATE INDEX idx_ser_cat ON tv_series(categoryId);
                    CREATE INDEX idx_ser_clean ON tv_series(cleanTitle COLLATE NOCASE);
                    CREATE INDEX idx_epg_ch ON epg_programs(channelEpgId, endEpochSec);
                    COMMIT;
                ");
            } finally {
                // The handle is closed even when an insert throws; the .building file then stays
                // until the next build deletes it.
                NativeSqlite.sqlite3_close_v2(wdb);
            }

            // The old mount is disposed and the old file deleted before the move, because
            // File.Move does not overwrite.
            if (_openDbs.TryRemove(key, out var om)) om.Dispose();
            if (File.Exists(destDb)) File.Delete(destDb);
            File.Move(tmpDb, destDb);
            return MountDbFile(key, destDb);
        }

        /// <summary>
        /// Sums itemCount per kind over the categories allowed by pl.allowedPrefixes, where a null
        /// allow-set means every category counts. A non-empty overlay for pl.id replaces the
        /// catalog's categories as the source. For example, two VOD categories of 100 and 50 items
        /// with only the first allowed give a vod total of 100. Returns zeros when no catalog
        /// mounts.
        /// </summary>
        public (int live, int vod, int series) GetTotalCounts(PlaylistEntity pl) {
            var opened = GetOpened(pl);
            if (opened == null) return (0, 0, 0);

            var allowLive = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var allowVod = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            var allowSeries = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);

            var src = pl != null && _catOverlays.TryGetValue(pl.id, out var ov) && ov != null && ov.Count > 0 ? ov : opened.AllCategories;
            int countLive = 0, countVod = 0, countSeries = 0;
            foreach (var c in src) {
                if (c.kind == "VOD") { if (allowVod == null || allowVod.Contains(c.categoryId)) countVod += c.itemCount; }
                else if (c.kind == "SERIES") { if (allowSeries == null || allowSeries.Contains(c.categoryId)) countSeries += c.itemCount; }
                else { if (allowLive == null || allowLive.Contains(c.categoryId)) countLive += c.itemCount; }
            }
            return (countLive, countVod, countSeries);
        }
    }
}

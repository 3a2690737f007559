/*
 * Wraps the Windows SQLite library through P/Invoke and represents one opened catalog database.
 * NativeSqlite declares the native calls plus helpers that turn C# strings into UTF-8 byte arrays
 * and read columns back as strings or integers. Callers prepare a statement, bind values, step it
 * and finalize it. OpenedCatalogDb owns the native handle together with lookup data for it: a URL
 * dictionary, the category list, and category names and adult category ids per kind. Dispose
 * closes the handle once and zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RendaTia
{
    /// <summary>
    /// قاعدة SQLite محلية أصلية (winsqlite3.dll من Windows) عبر P/Invoke.
    /// </summary>
    public static class NativeSqlite
    {
        /// <summary>
        /// After sqlite3_step, SQLITE_ROW means a row is ready to read and SQLITE_DONE means the
        /// statement has finished; other values are errors.
        /// </summary>
        public const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101;
        /// <summary>
        /// Open flags are bits combined with |, e.g. READWRITE | CREATE = 2 | 4 = 6 opens for
        /// writing and creates the file if absent; a connection opened with NOMUTEX does no locking
        /// of its own, so concurrent use must be serialised by the caller.
        /// </summary>
        public const int SQLITE_OPEN_READONLY = 1, SQLITE_OPEN_READWRITE = 2, SQLITE_OPEN_CREATE = 4, SQLITE_OPEN_NOMUTEX = 0x00008000;
        // نمط SQLITE_TRANSIENT = (void*)-1 يخبر SQLite بنسخ المعامل فوراً، فيسمح بتحرير مصفوفة الـ UTF-8
        // المؤقتة بأمان بعد bind.
        public static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        /// <summary>
        /// The filename must be a NUL-terminated UTF-8 array, as ToUtf8Null produces; passing
        /// IntPtr.Zero for zVfs selects the default VFS.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2(byte[] filenameUtf8, out IntPtr db, int flags, IntPtr zVfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close_v2(IntPtr db);
        /// <summary>
        /// Runs every statement in the text in order without a row callback; on error errMsg
        /// receives a message buffer allocated by SQLite.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(IntPtr db, byte[] sqlUtf8, IntPtr callback, IntPtr arg, out IntPtr errMsg);
        /// <summary>
        /// nByte gives the SQL length in bytes, so the array needs no NUL terminator; only the
        /// first statement is compiled, and pzTail points past it.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_prepare_v2(IntPtr db, byte[] sqlUtf8, int nByte, out IntPtr stmt, out IntPtr pzTail);
        /// <summary>
        /// Parameter indexes are 1-based, while the column functions below count from 0.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] valUtf8, int nByte, IntPtr destructor);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long val);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_step(IntPtr stmt);
        /// <summary>
        /// reset rewinds a statement for another run but keeps its bound values; clear_bindings
        /// sets them back to NULL, so reuse with fresh values takes both calls.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_reset(IntPtr stmt);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_clear_bindings(IntPtr stmt);
        /// <summary>
        /// Frees the statement; its handle must not be used afterwards.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(IntPtr stmt);
        /// <summary>
        /// The returned pointer belongs to SQLite and is valid only until the next step, reset or
        /// finalize, so the bytes must be copied out first, as ColString does.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_text(IntPtr stmt, int iCol);
        /// <summary>
        /// Gives the byte length of the text without its terminator; calling it after column_text
        /// keeps the length matched to that text.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_bytes(IntPtr stmt, int iCol);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long sqlite3_column_int64(IntPtr stmt, int iCol);

        /// <summary>
        /// Copies the UTF-8 bytes into an array one byte longer, whose last byte stays 0 as the
        /// terminator; null is treated as "", so "ab" yields 3 bytes: 'a', 'b', 0.
        /// </summary>
        public static byte[] ToUtf8Null(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); var r = new byte[b.Length + 1]; Buffer.BlockCopy(b, 0, r, 0, b.Length); return r; }
        /// <summary>
        /// Passes the whole string, so several statements separated by semicolons all run in
        /// sequence.
        /// </summary>
        public static void Exec(IntPtr db, string sql) { sqlite3_exec(db, ToUtf8Null(sql), IntPtr.Zero, IntPtr.Zero, out _); }
        /// <summary>
        /// Returns IntPtr.Zero when preparation fails, so callers test for zero before stepping;
        /// empty or comment-only SQL also yields zero, because SQLite then reports OK with no
        /// statement.
        /// </summary>
        public static IntPtr Prepare(IntPtr db, string sql) { var b = Encoding.UTF8.GetBytes(sql); return sqlite3_prepare_v2(db, b, b.Length, out var st, out _) == SQLITE_OK ? st : IntPtr.Zero; }
        /// <summary>
        /// null binds as empty text rather than SQL NULL.
        /// </summary>
        public static void BindText(IntPtr stmt, int idx1Based, string val) { var b = Encoding.UTF8.GetBytes(val ?? ""); sqlite3_bind_text(stmt, idx1Based, b, b.Length, SQLITE_TRANSIENT); }
        /// <summary>
        /// Returns "" for both SQL NULL (null pointer) and a zero-length value, so callers cannot
        /// tell them apart; otherwise it copies exactly n bytes and decodes them, e.g. n = 6 for
        /// three two-byte Arabic letters.
        /// </summary>
        public static string ColString(IntPtr stmt, int col) { var p = sqlite3_column_text(stmt, col); if (p == IntPtr.Zero) return ""; int n = sqlite3_column_bytes(stmt, col); if (n <= 0) return ""; var buf = new byte[n]; Marshal.Copy(p, buf, 0, n); return Encoding.UTF8.GetString(buf); }
        /// <summary>
        /// The cast narrows without checking in the default unchecked context, so 2147483648
        /// becomes -2147483648.
        /// </summary>
        public static int ColInt(IntPtr stmt, int col) => (int)sqlite3_column_int64(stmt, col);
        public static long ColLong(IntPtr stmt, int col) => sqlite3_column_int64(stmt, col);
    }

    /// <summary>قاعدة كتالوج مفتوحة مع قاموس الروابط وأسماء الفئات ومعرّفات فئات البالغين.</summary>
    public class OpenedCatalogDb : IDisposable
    {
        public string Key { get; set; } = "";
        public string FilePath { get; set; } = "";
        /// <summary>يسلسل الوصول إلى مقبض القاعدة بين الاستعلامات والإغلاق.</summary>
        public readonly object QueryLock = new object();
        /// <summary>
        /// Zero means closed or never opened; Dispose resets it to zero, so a second Dispose call
        /// does nothing.
        /// </summary>
        public nint DbHandle { get; set; } = IntPtr.Zero;
        /// <summary>
        /// Prefix table that DecodeUrl indexes by the number after '~'.
        /// </summary>
        public string[] UrlDict { get; set; } = Array.Empty<string>();
        public List<MediaCategoryEntity> AllCategories { get; set; } = new();
        /// <summary>
        /// Category id to name per kind; the lookups ignore case, as do the adult-id sets below.
        /// </summary>
        public Dictionary<string, string> LiveCatNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> VodCatNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SeriesCatNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AdultLiveCatIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AdultVodCatIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AdultSeriesCatIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public long BuiltAt { get; set; }
        public int EpgCount { get; set; }

        public string DecodeUrl(string raw)
        {
            // Only strings of the form '~', digits, ':', rest are expanded; anything else is
            // returned unchanged, except that null comes back as "".
            if (string.IsNullOrEmpty(raw) || raw[0] != '~') return raw ?? "";
            int sep = raw.IndexOf(':');
            // The colon must sit at index 2 to 5, allowing one to four digits; e.g. "~12:abc" has
            // sep 3, idx 12, and returns UrlDict[12] + "abc".
            if (sep <= 1 || sep > 5) return raw;
            int idx = 0;
            // A non-digit between '~' and ':' leaves the string as given.
            for (int i = 1; i < sep; i++) { char ch = raw[i]; if (ch < '0' || ch > '9') return raw; idx = idx * 10 + (ch - '0'); }
            // An index outside the dictionary, such as 7 with five entries, also leaves the string
            // untouched.
            if (idx < 0 || idx >= UrlDict.Length) return raw;
            return UrlDict[idx] + raw.Substring(sep + 1);
        }

        /// <summary>مجموعة فئات السماح للبادئات المضبوطة في قائمة تشغيل معينة، أو null إن لم تُحدَّد بادئة (الكل مسموح).</summary>
        public HashSet<string> AllowedCategoryIds(string kind, string rawPrefixes)
        {
            if (string.IsNullOrWhiteSpace(rawPrefixes)) return null;
            // Splits on '|' and ',', trims spaces and the wrapping characters : | - [ ] ( ),
            // upper-cases, drops empties and "ALL", and removes duplicates; e.g. "[ar]| fr, all"
            // becomes AR and FR.
            var prefixes = rawPrefixes.Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Trim(':', '|', '-', '[', ']', '(', ')').Trim().ToUpperInvariant())
                .Where(p => p.Length > 0 && p != "ALL").Distinct().ToList();
            // Input made only of separators or "ALL" also yields null, so "ALL" alone means no
            // filter.
            if (prefixes.Count == 0) return null;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in AllCategories)
            {
                if (!string.Equals(c.kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                var pu = (c.prefix ?? "").Trim().ToUpperInvariant();
                var nu = (c.name ?? "").Trim().ToUpperInvariant();
                foreach (var p in prefixes)
                {
                    // A category passes if its prefix equals a wanted prefix, or its name starts
                    // with that prefix followed by a space, ':' or '|', or with the prefix in
                    // brackets; e.g. AR matches "AR: News" and "[AR] Sport" but not "ARABIC".
                    if (pu == p || nu.StartsWith(p + " ") || nu.StartsWith(p + ":") || nu.StartsWith(p + "|") || nu.StartsWith("[" + p + "]"))
                        { ids.Add(c.categoryId); break; }
                }
            }
            // When prefixes were given but nothing matched, the result is an empty set, not null,
            // so the filter then allows no category.
            return ids;
        }

        public void Dispose()
        {
            // Zeroing the handle while still holding the lock means a query that acquires the lock
            // afterwards sees zero rather than a closed handle.
            lock (QueryLock) { if (DbHandle != IntPtr.Zero) { NativeSqlite.sqlite3_close_v2(DbHandle); DbHandle = IntPtr.Zero; } }
        }
    }
}

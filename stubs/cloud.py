#!/usr/bin/env python3
"""Local stand-in for the program's cloud service (every CloudEndpoints() call), for tests and local runs.

Serves the /api/v2/... and /download/turbo/... URLs the program builds (catalog downloads honour HEAD and Range).
Lines are read over HTTP from the provider stub (stubs/provider.py), the rest comes from stubs/data/cloud.json; pairings,
backups, profiles and built catalogs live in memory.
The phone side of a pairing:
  POST /pair/submit?code=C   playlist payload JSON -> the poll answers "completed" with it
  POST /pair/command?code=C  {"action": add|update|delete|activate|sync, "playlistId"?, "playlist"?, "id"?} -> queued until acked
Stub calls (POST JSON):
  /stub/trim           {"enabled": false|true}   direct-trim answers 503 while off
  /stub/heartbeat      {"syncKey": K, "status": "ok"|"deleted"|"override", "override": {playlist fields}}   heartbeat answer
                       for K; an override (overrideUpdatedAt = now ms unless given) is sent until the program reports
                       lastAppliedOverrideAt >= it
  /stub/turbo-profile  {"syncKey": K, "mode": "cats"|"db"|"standard", "categoryIds": [...]}   turbo-profile/sync for K (its
                       syncKey or linkKey) answers a CATS_ category list or a CUST_ catalog of those categories (default: all
                       non-adult ones); "standard" clears it

Start:  python3 stubs/cloud.py PORT --provider http://127.0.0.1:PROVIDER_PORT   (127.0.0.1:PORT; Ctrl-C or SIGTERM stops it)
"""
import argparse, gzip, hashlib, json, os, random, re, sqlite3, sys, threading, time
import urllib.request, xml.etree.ElementTree as ET
from datetime import datetime
from urllib.parse import quote

sys.dont_write_bytecode = True  # keep stubs/ free of __pycache__
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from provider import Base, serve  # noqa: E402

D = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "cloud.json"), encoding="utf-8"))
CODES = {c["code"]: c for c in D["server_codes"]}
PROVIDER = ""
LOCK, BUILD = threading.Lock(), threading.Lock()
PAIRS, SYNC, HEARTBEAT, PROFILES, FILES, CACHE, GUIDE = {}, {}, {}, {}, {}, {}, []
TRIM = {"enabled": True}
KINDS = (("LIVE", "live"), ("VOD", "vod"), ("SERIES", "series"))

# Ports of the program's own text rules: IsAdultText, CleanTitleAndYear, and the MediaPlatformDefs patterns
# the data can hit (genreName is left empty, so the program classifies it itself).
ADULT = ("18+", "+18", "adult", "xxx", "porn", "erotic", "hentai", "nsfw", "onlyfans", "playboy", "brazzers", "xvideos",
         "xnxx", "for adults", "للكبار", "اباح")
PLATFORMS = [(pid, re.compile(rx, re.I)) for pid, rx in (
    ("netflix", r"(?:^|[^a-z])netflix(?:[^a-z]|$)|نتفليكس|نتفلكس|نيتفليكس"),
    ("bein", r"(?:^|[^a-z])bein(?:\s*sports?|\s*movies?|\s*cinema|\s*extra|\s*max|\s*series|\s*box|[^a-z]|$)|بي\s*ان|بي\s*إن|البين"))]
SCHEMA = """
CREATE TABLE meta (k TEXT PRIMARY KEY, v TEXT);
CREATE TABLE url_dict (id INTEGER PRIMARY KEY, prefix TEXT);
CREATE TABLE categories (kind TEXT, categoryId TEXT, name TEXT, prefix TEXT, sortOrder INTEGER, isAdult INTEGER, itemCount INTEGER);
CREATE TABLE live_channels (streamId TEXT, num INTEGER, name TEXT, logo TEXT, categoryId TEXT, epgId TEXT, catchupDays INTEGER, relPath TEXT);
CREATE TABLE vod_movies (streamId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, ext TEXT, tmdbId INTEGER,
  rating10 INTEGER, addedAt INTEGER, relPath TEXT);
CREATE TABLE tv_series (seriesId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, tmdbId INTEGER, rating10 INTEGER,
  genres TEXT, lastModified INTEGER);
CREATE TABLE epg_programs (channelEpgId TEXT, startEpochSec INTEGER, endEpochSec INTEGER, title TEXT, description TEXT);
CREATE TABLE media_platform_cats (platformId TEXT, kind TEXT, categoryId TEXT, genreName TEXT, rawName TEXT, itemCount INTEGER);
CREATE INDEX idx_epg_ch ON epg_programs(channelEpgId, endEpochSec);
"""


def is_adult(s):
    return any(w in (s or "").lower() for w in ADULT)


def clean_title(raw):
    r = (raw or "").strip()
    y = re.search(r"\b(19\d\d|20\d\d)\b", r)
    t = re.sub(r"^(\[[^\]]+\]|\([^\)]+\)|[A-Za-z]{2,4}\s*[|:\-])\s*", "", r)
    t = re.sub(r"\(\s*(19\d\d|20\d\d)\s*\)", "", t)
    t = re.sub(r"\b(4K|UHD|FHD|HD|HEVC|1080p|720p|WEB-DL|BLURAY|MULTI)\b", "", t, flags=re.I).strip()
    return t or r, y[1] if y else ""


def prefix(name):
    m = re.match(r"\s*\[?([A-Za-z]{2,4})\]?\s*[|:\-]", name)
    return m[1].upper() if m else ""


def norm(s):  # channel-name key: no "UK:"-style tags, quality words or punctuation
    s = re.sub(r"^(?:[a-z]{2,4}\s*[|:\-]\s*)+", "", (s or "").lower().strip())
    return " ".join(re.sub(r"\b(?:fhd|uhd|4k|hd|sd|hevc)\b|[^a-z0-9\u0600-\u06ff]+", " ", s).split())


def fetch(url):
    with urllib.request.urlopen(url, timeout=20) as r:
        return r.read()


def read_xmltv(raw):
    root, t = ET.fromstring(raw), lambda s: int(datetime.strptime(s, "%Y%m%d%H%M%S %z").timestamp())
    return ({c.get("id"): c.findtext("display-name") or "" for c in root.iter("channel")},
            [(p.get("channel"), t(p.get("start")), t(p.get("stop")), p.findtext("title") or "", p.findtext("desc") or "")
             for p in root.iter("programme")])


def read_line(server_url="", user="", pwd="", m3u_url="", epg_url=""):
    """The line as {cats, live, vod, series, epg}, read from the provider; raises when it cannot be read."""
    cat = {"cats": [], "live": [], "vod": [], "series": [], "epg": []}

    def add_cat(kind, cid, name):
        cat["cats"].append({"kind": kind, "id": cid, "name": name, "sort": sum(c["kind"] == kind for c in cat["cats"])})

    if server_url and user:
        api = f"{server_url.rstrip('/')}/player_api.php?username={quote(user, safe='')}&password={quote(pwd, safe='')}"
        if str(json.loads(fetch(api)).get("user_info", {}).get("auth")) != "1":
            raise ValueError("line refused")
        get = lambda action: json.loads(fetch(api + "&action=" + action)) or []
        for kind, key in KINDS:
            for c in get(f"get_{key}_categories"):
                add_cat(kind, str(c["category_id"]), c["category_name"])
        v = lambda s, k, t=str: t(s.get(k) or (0 if t is not str else ""))  # a row field, missing/null -> "" or 0
        for i, s in enumerate(get("get_live_streams")):
            cat["live"].append({"id": v(s, "stream_id"), "num": v(s, "num", int) or i + 1, "name": s["name"], "logo": v(s, "stream_icon"),
                                "cat": v(s, "category_id"), "epg": v(s, "epg_channel_id"), "catchup": v(s, "tv_archive_duration", int), "url": ""})
        for s in get("get_vod_streams"):
            ext = s.get("container_extension") or "mp4"
            cat["vod"].append({"id": v(s, "stream_id"), "name": s["name"], "poster": v(s, "stream_icon"), "cat": v(s, "category_id"), "ext": ext,
                               "tmdb": v(s, "tmdb", int), "rating": v(s, "rating", float), "added": v(s, "added", int),
                               "url": f"movie/{{U}}/{{P}}/{s['stream_id']}.{ext}"})
        for s in get("get_series"):
            cat["series"].append({"id": v(s, "series_id"), "name": s["name"], "poster": v(s, "cover"), "cat": v(s, "category_id"),
                                  "tmdb": v(s, "tmdb", int), "rating": v(s, "rating", float), "genres": v(s, "genre"),
                                  "modified": v(s, "last_modified", int)})
        epg_url = epg_url or api.replace("/player_api.php", "/xmltv.php")
    elif m3u_url:
        text, attrs = fetch(m3u_url).decode("utf-8", "replace"), None
        tvg = re.search(r'url-tvg="([^"]*)"', text.split("\n", 1)[0])
        epg_url = epg_url or (tvg[1] if tvg else "")
        for ln in (x.strip() for x in text.splitlines()):
            if ln.upper().startswith("#EXTINF"):
                a = lambda k: (re.search(k + r'="([^"]*)"', ln, re.I) or ["", ""])[1]
                attrs = (a("group-title") or "General", a("tvg-logo"), a("tvg-id"), ln.rsplit(",", 1)[1].strip() if "," in ln else "Stream")
            elif ln and not ln.startswith("#") and attrs:  # same live/VOD split as the program's own M3U reader
                (group, logo, epg, name), attrs = attrs, None
                stem, dot, ext = ln.split("?")[0].rsplit("/", 1)[-1].rpartition(".")
                stem, ext = (stem, ext) if dot else (ext, "")
                kind, key = ("VOD", "vod") if "/movie/" in ln.lower() or ext.lower() in ("mp4", "mkv") else ("LIVE", "live")
                if not any(c["kind"] == kind and c["id"] == group for c in cat["cats"]):
                    add_cat(kind, group, group)
                sid = stem if stem.isdigit() else str(len(cat[key]) + 1)
                cat[key].append({"id": sid, "num": len(cat["live"]) + 1, "name": name, "logo": logo, "cat": group, "epg": epg, "catchup": 0, "url": ln}
                                if key == "live" else
                                {"id": sid, "name": name, "poster": logo, "cat": group, "ext": ext or "mp4", "tmdb": 0, "rating": 0.0, "added": 0, "url": ln})
    else:
        raise ValueError("no line given")
    if epg_url:
        try:
            cat["epg"] = read_xmltv(fetch(epg_url))[1]
        except Exception:
            pass
    return trim(cat)


def trim(cat):
    """Keep guide rows of the line's channels from a day back to two days ahead, and only categories holding items."""
    now, ids = time.time(), {c["epg"] for c in cat["live"] if c["epg"]}
    cat["epg"] = [p for p in cat["epg"] if p[0] in ids and p[2] > now - 86400 and p[1] < now + 2 * 86400]
    counts = {}
    for kind, key in KINDS:
        for it in cat[key]:
            counts[kind, it["cat"]] = counts.get((kind, it["cat"]), 0) + 1
    cat["cats"] = [dict(c, count=counts[c["kind"], c["id"]]) for c in cat["cats"] if counts.get((c["kind"], c["id"]))]
    return cat


def subset(cat, ids):
    keep = {(c["kind"], c["id"]) for c in cat["cats"] if (c["id"] in ids if ids else not is_adult(c["name"]))}
    out = {key: [i for i in cat[key] if (kind, i["cat"]) in keep] for kind, key in KINDS}
    return trim(dict(out, cats=[c for c in cat["cats"] if (c["kind"], c["id"]) in keep], epg=cat["epg"]))


def catalog_hash(cat):
    return hashlib.sha256(json.dumps([cat[k] for k in ("cats", "live", "vod", "series", "epg")], sort_keys=True).encode()).hexdigest()[:20]


def build_db(cat, built):
    """The catalog as a gzipped SQLite file in the schema the program mounts."""
    con, urls = sqlite3.connect(":memory:"), {}

    def enc(u):  # url_dict prefix encoding "~N:rest"
        if "/" not in (u or ""):
            return u or ""
        pre = u[:u.rfind("/") + 1]
        return f"~{urls.setdefault(pre, len(urls))}:{u[len(pre):]}"

    def ins(table, rows):
        if rows:
            con.executemany(f"INSERT INTO {table} VALUES ({','.join('?' * len(rows[0]))})", rows)

    con.executescript(SCHEMA)
    ins("categories", [(c["kind"], c["id"], c["name"], prefix(c["name"]), c["sort"], int(is_adult(c["name"])), c["count"]) for c in cat["cats"]])
    ins("live_channels", [(l["id"], l["num"], l["name"], enc(l["logo"]), l["cat"], l["epg"], l["catchup"], l["url"]) for l in cat["live"]])
    ins("vod_movies", [(m["id"], m["name"], *clean_title(m["name"]), enc(m["poster"]), m["cat"], m["ext"], m["tmdb"], round(m["rating"] * 10),
                        m["added"], m["url"]) for m in cat["vod"]])
    ins("tv_series", [(s["id"], s["name"], *clean_title(s["name"]), enc(s["poster"]), s["cat"], s["tmdb"], round(s["rating"] * 10),
                       s["genres"], s["modified"]) for s in cat["series"]])
    ins("epg_programs", cat["epg"])
    ins("media_platform_cats", [(pid, c["kind"], c["id"], "", c["name"], c["count"]) for c in cat["cats"] if not is_adult(c["name"])
                                for pid, rx in PLATFORMS if rx.search(c["name"])])
    ins("url_dict", [(i, p) for p, i in urls.items()])
    ins("meta", [("schema_version", "3"), ("built_at", str(built)), ("epg_count", str(len(cat["epg"])))])
    con.commit()
    return gzip.compress(con.serialize(), mtime=0)


def code_catalog(c):
    with LOCK:
        hit = CACHE.get(c["code"])
        if hit and time.time() - hit[0] < 300:
            return hit[1]
    cat = read_line(PROVIDER, c["username"], c["password"])
    with LOCK:
        CACHE[c["code"]] = (time.time(), cat)
    return cat


def code_db(code):
    c = CODES.get(code.upper())
    if not c or not c["turbo"]:
        return None
    with BUILD:
        cat = code_catalog(c)
        if "gz" not in cat:
            cat["gz"] = build_db(cat, int(time.time()))
        return cat["gz"]


def line_of(b):
    code = (b.get("serverCode") or "").upper()
    if code:
        if code not in CODES:
            raise ValueError("unknown server code")
        return code_catalog(CODES[code])
    return read_line(*(b.get(k) or "" for k in ("serverUrl", "username", "password", "m3uUrl", "epgUrl")))


def guide():
    with LOCK:
        if GUIDE and time.time() - GUIDE[0] < 60:
            return GUIDE[1]
    c = D["server_codes"][0]
    g = read_xmltv(fetch(f"{PROVIDER}/xmltv.php?username={quote(c['username'], safe='')}&password={quote(c['password'], safe='')}"))
    with LOCK:
        GUIDE[:] = [time.time(), g]
    return g


class Cloud(Base):
    def route(self):
        path, parts, q = self.parse()
        tail = parts[-1] if parts else ""
        if path == "/api/v2/server-codes/catalog":
            return self.send(200, {"serverCodes": [dict(code=c["code"], label=c["label"], hosts=[PROVIDER], **(
                {"turboDbUrl": f"{self.base()}/download/turbo/sc_{c['code'].lower()}_turbo.db.gz"} if c["turbo"] else {})) for c in D["server_codes"]]})
        if path.startswith("/api/v2/pair/poll/"):
            s = PAIRS.get(tail.upper())
            if not s:
                return self.send(404, {"error": "unknown pairing code"})
            return self.send(200, {"data": {"code": s["code"], "status": s["status"], "challengeNumbers": s["challengeNumbers"], "payload": s["payload"],
                                            "commands": [c for c in s["commands"] if c["id"] not in s["acked"]]}})
        if path.startswith("/api/v2/sync/pull/"):
            return self.send(200, SYNC[tail]) if tail in SYNC else self.send(404, {"error": "no backup for that key"})
        if path.startswith(("/download/turbo/", "/api/v2/turbo/db/", "/api/v2/turbo/user-db/")):
            m = re.fullmatch(r"/download/turbo/(.+)_turbo\.db\.gz", path)
            key = (m[1] if m else ("sc_" if "/turbo/db/" in path else "") + tail).lower()
            try:
                gz = code_db(key[3:]) if key.startswith("sc_") else FILES.get(key)
            except Exception as e:
                return self.send(502, {"error": f"cannot read the line: {e}"})
            return self.send_ranged(gz, "application/gzip") if gz else self.send(404, {"error": "no such catalog"})
        if path.startswith("/api/v2/turbo/fast/"):
            return self.fast(tail.upper(), q.get("section", ""))
        if path == "/api/v2/tmdb/enrich":
            typ, tid = "tv" if q.get("media_type") == "tv" else "movie", int(q.get("tmdb_id") or 0)
            title, year = norm(q.get("title")), q.get("year", "")
            for e in D["tmdb"]:
                if e["type"] == typ and ((tid > 0 and e["tmdbId"] == tid) or (title and norm(e["title"]) == title and year in ("", e["year"]))):
                    return self.send(200, e)
            return self.send(404, {"error": "no match"})
        if path == "/api/v2/update/latest":
            u = D["update"]
            return self.send(200, dict(u, windowsSetupUrl=(self.base() if u["windowsSetupUrl"].startswith("/") else "") + u["windowsSetupUrl"]))
        if path == "/api/v2/home/imdb-top10":
            return self.send(200, D["imdb_top10"])
        self.send(404, {"error": "not found"})

    def do_POST(self):
        self.head = False
        path, parts, q = self.parse()
        handler = {"/api/v2/pair/create": self.pair_create, "/api/v2/pair/device-sync": self.device_sync, "/pair/submit": self.pair_submit,
                   "/pair/command": self.pair_command, "/api/v2/sync/push": self.sync_push, "/api/v2/users/heartbeat": self.heartbeat,
                   "/api/v2/turbo/direct-trim": self.direct_trim, "/api/v2/users/turbo-profile/sync": self.profile_sync,
                   "/api/v2/epg/resolve-channel": self.resolve_channel, "/stub/trim": self.stub_trim,
                   "/stub/heartbeat": self.stub_heartbeat, "/stub/turbo-profile": self.stub_profile}.get(path)
        try:
            b = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            b = None
        if not handler:
            return self.send(404, {"error": "not found"})
        if not isinstance(b, dict):
            return self.send(400, {"error": "JSON object body expected"})
        with BUILD if "turbo" in path or "/epg/" in path else LOCK:  # builds run one at a time, the rest under the state lock
            handler(b, q)

    def session(self, code):
        s = PAIRS.get(str(code).upper())
        if not s:
            self.send(404, {"error": "unknown pairing code"})
        return s

    def pair_create(self, b, q):
        code = "".join(random.choices("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", k=6))
        PAIRS[code] = {"code": code, "status": "pending", "challengeNumbers": random.sample(range(10, 100), 3), "commands": [], "acked": set(),
                       "payload": None}
        self.send(200, {"success": True, "data": {"code": code, "pairUrl": f"{self.base()}/pair?code={code}", "status": "pending"}})

    def device_sync(self, b, q):
        s = self.session(b.get("code", ""))
        if s:
            s["acked"].update(b.get("ackedCommandIds") or [])
            self.send(200, {"ok": True, "pendingCommands": sum(c["id"] not in s["acked"] for c in s["commands"])})

    def pair_submit(self, b, q):
        s = self.session(q.get("code", ""))
        if s:
            s["payload"], s["status"] = b, "completed"
            self.send(200, {"ok": True})

    def pair_command(self, b, q):
        s = self.session(q.get("code", ""))
        if not s:
            return
        if str(b.get("action", "")).lower() not in ("add", "update", "delete", "activate", "sync"):
            return self.send(400, {"error": "action must be add, update, delete, activate or sync"})
        s["commands"].append(dict(b, id=str(b.get("id") or f"cmd_{len(s['commands']) + 1}")))
        self.send(200, {"ok": True, "id": s["commands"][-1]["id"]})

    def sync_push(self, b, q):
        key = q.get("syncKey") or self.headers.get("X-Sync-Key") or b.get("syncKey")
        if not key or not isinstance(b.get("data"), dict):
            return self.send(400, {"error": "syncKey and data expected"})
        SYNC[key] = {"syncKey": key, "data": b["data"], "updatedAt": int(time.time() * 1000)}
        self.send(200, {"ok": True, "updatedAt": SYNC[key]["updatedAt"]})

    def heartbeat(self, b, q):
        a = HEARTBEAT.get(b.get("syncKey"))
        if a and a["status"] == "override" and int(b.get("lastAppliedOverrideAt") or 0) >= a["override"]["overrideUpdatedAt"]:
            a = None
        self.send(200, a or {"status": "ok"})

    def publish(self, key, cat):
        built = int(time.time())
        FILES[key.lower()] = build_db(cat, built)
        return {"isCustomized": True, "customKey": key, "hash": catalog_hash(cat), "builtAt": built,
                "dbUrl": f"{self.base()}/download/turbo/{key.lower()}_turbo.db.gz"}

    def direct_trim(self, b, q):
        if not TRIM["enabled"]:
            return self.send(503, {"error": "trimming is turned off"})
        try:
            cat = line_of(b)
        except Exception as e:
            return self.send(502, {"error": f"cannot read the line: {e}"})
        ident = "|".join([(b.get("serverUrl") or "").rstrip("/").lower()] + [b.get(k) or "" for k in ("username", "password", "m3uUrl")])
        self.send(200, {"ok": True, "customTurbo": self.publish("CUST_" + hashlib.sha1(ident.encode()).hexdigest()[:12].upper(), cat)})

    def profile_sync(self, b, q):
        key = next((k for k in (b.get("syncKey"), b.get("linkKey")) if k in PROFILES), None)
        if not key:
            return self.send(200, {"status": "standard", "builtAt": int(time.time())})
        prof = PROFILES[key]
        try:
            cat = subset(line_of(b), set(map(str, prof["categoryIds"])))
        except Exception as e:
            return self.send(502, {"error": f"cannot read the line: {e}"})
        h = catalog_hash(cat)
        if h == b.get("knownCustomHash") and not b.get("forceRefresh"):
            return self.send(200, {"status": "unchanged", "hash": h})
        ck = ("CATS_" if prof["mode"] == "cats" else "CUST_") + hashlib.sha1((key + h).encode()).hexdigest()[:12].upper()
        if prof["mode"] == "cats":
            ct = {"isCustomized": True, "customKey": ck, "hash": h, "builtAt": int(time.time()),
                  "categories": [{"id": c["id"], "n": c["name"], "k": c["kind"], "p": prefix(c["name"]), "s": i, "a": int(is_adult(c["name"])),
                                  "c": c["count"]} for i, c in enumerate(cat["cats"])]}
        else:
            ct = self.publish(ck, cat)
        self.send(200, {"status": "custom", "customTurbo": ct})

    def fast(self, code, section):
        if code not in CODES:
            return self.send(404, {"error": "unknown server code"})
        try:
            cat = code_catalog(CODES[code])
        except Exception as e:
            return self.send(502, {"error": f"cannot read the line: {e}"})
        row = lambda *f: "\t".join(re.sub(r"[\t\r\n]+", " ", str(x)) for x in f)  # field order as TrySyncFastTsvToSqliteAsync reads
        rows = {"boot": lambda: [row("C", c["kind"], c["id"], c["name"], prefix(c["name"]), c["sort"], int(is_adult(c["name"])), c["count"])
                                 for c in cat["cats"]]
                + [row("L", l["id"], l["num"], l["name"], l["logo"], l["cat"], l["epg"], l["catchup"], "", l["url"]) for l in cat["live"]],
                "vod": lambda: [row("V", m["id"], m["name"], *clean_title(m["name"]), m["poster"], m["cat"], m["rating"], m["added"], m["ext"],
                                    m["tmdb"], "", m["url"]) for m in cat["vod"]],
                "series": lambda: [row("S", s["id"], s["name"], *clean_title(s["name"]), s["poster"], s["cat"], s["rating"], s["modified"],
                                       s["tmdb"], s["genres"]) for s in cat["series"]],
                "epg": lambda: [row("E", *p) for p in cat["epg"]]}.get(section)
        if not rows:
            return self.send(400, {"error": "section must be boot, vod, series or epg"})
        self.send(200, gzip.compress(("\n".join(rows()) + "\n").encode(), mtime=0), "application/gzip")

    def resolve_channel(self, b, q):
        try:
            chans, progs = guide()
        except Exception as e:
            return self.send(502, {"error": f"cannot read the guide: {e}"})
        now, eid, name = time.time(), (b.get("epgId") or "").strip().lower(), norm(b.get("channelName"))
        hit = next((c for c in chans if c.lower() == eid), None) if eid else None
        if not hit and name:  # same name first, then one name inside the other
            hit = next((c for c, n in chans.items() if norm(n) == name), None) or next(
                (c for c, n in chans.items() if len(norm(n)) >= 4 and (norm(n) in name or name in norm(n))), None)
        lo, hi = now - float(b.get("pastHours", 2)) * 3600, now + float(b.get("futureHours", 24)) * 3600
        programs = [{"start": s, "end": e, "title": t, "desc": d} for c, s, e, t, d in sorted(progs, key=lambda p: p[1])
                    if hit and c == hit and e > lo and s < hi]
        self.send(200, {"matched": bool(programs), "channelId": hit or "", "programs": programs})

    def stub_trim(self, b, q):
        TRIM["enabled"] = bool(b.get("enabled", True))
        self.send(200, {"ok": True, "enabled": TRIM["enabled"]})

    def stub_heartbeat(self, b, q):
        key, status, o = b.get("syncKey"), b.get("status", "ok"), b.get("override")
        if not key or status not in ("ok", "deleted", "override") or (status == "override" and not isinstance(o, dict)):
            return self.send(400, {"error": "syncKey and status ok|deleted|override expected"})
        HEARTBEAT.pop(key, None)
        if status == "deleted":
            HEARTBEAT[key] = {"status": "deleted"}
        elif status == "override":
            HEARTBEAT[key] = {"status": "override", "override": dict(o, overrideUpdatedAt=int(o.get("overrideUpdatedAt") or time.time() * 1000))}
        self.send(200, {"ok": True, "answer": HEARTBEAT.get(key, {"status": "ok"})})

    def stub_profile(self, b, q):
        key, mode = b.get("syncKey"), b.get("mode", "standard")
        if not key or mode not in ("cats", "db", "standard"):
            return self.send(400, {"error": "syncKey and mode cats|db|standard expected"})
        PROFILES.pop(key, None)
        if mode != "standard":
            PROFILES[key] = {"mode": mode, "categoryIds": b.get("categoryIds") or []}
        self.send(200, {"ok": True, "profile": PROFILES.get(key, "standard")})


if __name__ == "__main__":
    ap = argparse.ArgumentParser(description="Local stand-in for the program's cloud service.")
    ap.add_argument("port", type=int)
    ap.add_argument("--provider", required=True, help="base URL of the provider stub, e.g. http://127.0.0.1:8102")
    args = ap.parse_args()
    PROVIDER = args.provider.rstrip("/")
    serve(Cloud, args.port)

#!/usr/bin/env python3
"""Local stand-in for the user's IPTV provider (an Xtream-style line), for tests and local runs.

Every answer is computed from stubs/data/provider.json and the request:
  GET /player_api.php?username=&password=            user_info + server_info (401 for a wrong password)
      &action=get_live_categories|get_vod_categories|get_series_categories
      &action=get_live_streams|get_vod_streams|get_series
      &action=get_series_info&series_id=              info + episodes by season
  GET /get.php?username=&password=&type=m3u_plus      the line as M3U (live and movie URLs)
  GET /xmltv.php?username=&password=                  the guide as XMLTV; times are offsets from the current hour
  GET|HEAD /live|movie|series/{u}/{p}/{id}.{ext}      media bytes derived from the stream id, Range honoured
      (a live channel streams without end);
  GET|HEAD /timeshift/{u}/{p}/{minutes}/{YYYY-MM-DD:HH-MM}/{id}.{ext}   (channels with catch-up, inside the archive)
      .m3u8 answers an HLS playlist whose segments are relative paths "{id}/{n}.ts", served here too.
A line whose status is not Active gets user_info but empty lists and no media.

Start:  python3 stubs/provider.py PORT      (listens on 127.0.0.1:PORT; Ctrl-C or SIGTERM stops it)
"""
import json, os, random, re, signal, sys, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit
from xml.sax.saxutils import escape, quoteattr

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "provider.json"), encoding="utf-8"))
LINES = {l["username"]: l for l in DATA["lines"]}
LIVE = {str(c["id"]): c for c in DATA["live"]}
VOD = {str(m["id"]): m for m in DATA["vod"]}
SERIES = {str(s["id"]): s for s in DATA["series"]}
EPISODES = {str(e[0]): e for s in DATA["series"] for eps in s["seasons"].values() for e in eps}
CAT_NAMES = {k: dict(v) for k, v in DATA["categories"].items()}
CTYPES = {"ts": "video/mp2t", "mp4": "video/mp4", "mkv": "video/x-matroska", "m3u8": "application/vnd.apple.mpegurl"}
VOD_SEGMENTS = 5


class Base(BaseHTTPRequestHandler):
    """Quiet HTTP/1.1 handler with JSON/bytes/Range helpers (shared with cloud.py)."""
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_GET(self):
        self.head = False
        self.route()

    def do_HEAD(self):
        self.head = True
        self.route()

    def base(self):
        return "http://" + self.headers.get("Host", "127.0.0.1")

    def parse(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        return url.path, [unquote(p) for p in url.path.split("/") if p], query

    def send(self, code, body, ctype="application/json", headers=()):
        if not isinstance(body, bytes):
            body = (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if not getattr(self, "head", False):
            self.wfile.write(body)

    def send_ranged(self, data, ctype):
        total, rng = len(data), self.headers.get("Range", "")
        m = re.fullmatch(r"\s*bytes=(\d*)-(\d*)\s*", rng)
        if not m or not (m[1] or m[2]):
            return self.send(200, data, ctype, [("Accept-Ranges", "bytes")])
        start, end = (int(m[1]), min(int(m[2] or total - 1), total - 1)) if m[1] else (max(0, total - int(m[2])), total - 1)
        if start > end:
            return self.send(416, b"", ctype, [("Content-Range", f"bytes */{total}")])
        self.send(206, data[start:end + 1], ctype, [("Accept-Ranges", "bytes"), ("Content-Range", f"bytes {start}-{end}/{total}")])


def img(base, rel):
    return f"{base}/images/{rel}" if rel else ""


def guide():
    """[(epg id, start, end, title, description)], anchored to the start of the current hour."""
    hour = int(time.time()) // 3600 * 3600
    return [(cid, hour + s * 60, hour + (s + d) * 60, t, desc)
            for cid, g in DATA["guide"].items() for s, d, t, desc in g["programmes"]]


def account(line):
    return {"user_info": {"username": line["username"], "auth": 1, "status": line["status"], "active_cons": str(line["active_cons"]),
                          "exp_date": str((int(time.time()) // 86400 + line["exp_days"]) * 86400), "max_connections": str(line["max_connections"])},
            "server_info": {"timestamp_now": int(time.time())}}


def categories(kind):
    return [{"category_id": i, "category_name": n} for i, n in DATA["categories"][kind]]


def live_streams(b):
    return [{"num": i + 1, "name": c["name"], "stream_id": c["id"], "stream_icon": img(b, c["logo"]), "epg_channel_id": c["epg"] or None,
             "category_id": c["cat"], "tv_archive": int(c["catchup"] > 0), "tv_archive_duration": c["catchup"]} for i, c in enumerate(DATA["live"])]


def vod_streams(b):
    return [{"name": m["name"], "stream_id": m["id"], "stream_icon": img(b, m["poster"]), "rating": str(m["rating"]), "tmdb": str(m["tmdb"] or ""),
             "added": str(m["added"]), "category_id": m["cat"], "container_extension": m["ext"]} for m in DATA["vod"]]


def series_list(b):
    return [{"name": s["name"], "series_id": s["id"], "cover": img(b, s["cover"]), "genre": s["genre"], "rating": str(s["rating"]),
             "tmdb": str(s["tmdb"] or ""), "last_modified": str(s["modified"]), "category_id": s["cat"]} for s in DATA["series"]]


def series_info(s, b):
    episodes = {n: [{"id": str(e[0]), "episode_num": i + 1, "title": e[1], "container_extension": s["ext"], "season": int(n),
                     "info": {"plot": f"{e[1]}: season {n}, episode {i + 1} of {s['name']}.", "movie_image": img(b, f"ep/{e[0]}.jpg"),
                              "duration_secs": e[2], "rating": e[3]}}
                    for i, e in enumerate(eps)] for n, eps in s["seasons"].items()}
    return {"info": {"name": s["name"], "cover": img(b, s["cover"]), "plot": s["plot"], "genre": s["genre"], "rating": str(s["rating"])},
            "episodes": episodes}


def hls(sid, live):
    seq = int(time.time() // 6) if live else 0
    out = ["#EXTM3U", "#EXT-X-VERSION:3", "#EXT-X-TARGETDURATION:6", f"#EXT-X-MEDIA-SEQUENCE:{seq}"]
    for n in range(seq, seq + 3) if live else range(VOD_SEGMENTS):
        out += ["#EXTINF:6.0,", f"{sid}/{n}.ts"]
    return "\n".join(out + ([] if live else ["#EXT-X-ENDLIST"])) + "\n"


def blob(seed, size):
    return random.Random(seed).randbytes(size)


class Provider(Base):
    def line(self, q):
        l = LINES.get(q.get("username"))
        return l if l and l["password"] == q.get("password") else None

    def route(self):
        path, parts, q = self.parse()
        if path in ("/player_api.php", "/get.php", "/xmltv.php"):
            line = self.line(q)
            if not line:
                return self.send(401, {"user_info": {"auth": 0}})
            active, b = line["status"] == "Active", self.base()
            if path == "/get.php":
                return self.send(200, self.m3u(q, b, active), "audio/x-mpegurl")
            if path == "/xmltv.php":
                return self.send(200, self.xmltv(), "application/xml")
            act = q.get("action", "")
            if not act:
                return self.send(200, account(line))
            if act == "get_series_info":
                s = SERIES.get(q.get("series_id", ""))
                return self.send(200, series_info(s, b)) if s and active else self.send(404, {"error": "unknown series"})
            lists = {"get_live_categories": lambda: categories("live"), "get_vod_categories": lambda: categories("vod"),
                     "get_series_categories": lambda: categories("series"), "get_live_streams": lambda: live_streams(b),
                     "get_vod_streams": lambda: vod_streams(b), "get_series": lambda: series_list(b)}
            if act not in lists:
                return self.send(400, {"error": "unknown action"})
            return self.send(200, lists[act]() if active else [])
        if parts and parts[0] in ("live", "movie", "series", "timeshift"):
            return self.media(parts)
        self.send(404, {"error": "not found"})

    def m3u(self, q, b, active):
        u, p = quote(q["username"], safe=""), quote(q["password"], safe="")
        out = [f'#EXTM3U url-tvg="{b}/xmltv.php?username={u}&password={p}"']
        for c in DATA["live"] if active else []:
            out += [f'#EXTINF:-1 tvg-id="{c["epg"]}" tvg-name="{c["name"]}" tvg-logo="{img(b, c["logo"])}" '
                    f'group-title="{CAT_NAMES["live"][c["cat"]]}",{c["name"]}', f"{b}/live/{u}/{p}/{c['id']}.ts"]
        for m in DATA["vod"] if active else []:
            out += [f'#EXTINF:-1 tvg-id="" tvg-name="{m["name"]}" tvg-logo="{img(b, m["poster"])}" '
                    f'group-title="{CAT_NAMES["vod"][m["cat"]]}",{m["name"]}', f"{b}/movie/{u}/{p}/{m['id']}.{m['ext']}"]
        return "\n".join(out) + "\n"

    def xmltv(self):
        t = lambda s: time.strftime("%Y%m%d%H%M%S +0000", time.gmtime(s))
        out = ['<?xml version="1.0" encoding="UTF-8"?>', '<tv generator-info-name="provider-stub">']
        out += [f"<channel id={quoteattr(cid)}><display-name>{escape(g['name'])}</display-name></channel>" for cid, g in DATA["guide"].items()]
        out += [f'<programme start="{t(s)}" stop="{t(e)}" channel={quoteattr(cid)}><title>{escape(title)}</title><desc>{escape(d)}</desc></programme>'
                for cid, s, e, title, d in guide()]
        return "\n".join(out + ["</tv>"]) + "\n"

    def media(self, parts):
        kind = parts[0]
        extra = 2 if kind == "timeshift" else 0
        line = self.line({"username": parts[1] if len(parts) > 1 else "", "password": parts[2] if len(parts) > 2 else ""})
        if len(parts) not in (4 + extra, 5 + extra):
            return self.send(404, {"error": "not found"})
        if not line or line["status"] != "Active":
            return self.send(403, {"error": "refused"})
        rest, seg = parts[3 + extra:], None
        sid, dot, ext = rest[0].rpartition(".") if len(rest) == 1 else (rest[0], ".", "")
        if len(rest) == 2:
            n, _, seg_ext = rest[1].partition(".")
            seg = int(n) if n.isdigit() and seg_ext == "ts" else -1
        item = {"live": LIVE, "timeshift": LIVE, "movie": VOD, "series": EPISODES}[kind].get(sid)
        if not item or not dot or seg == -1:
            return self.send(404, {"error": "no such stream"})
        seed = f"{kind}:{sid}"
        if kind == "timeshift":
            try:
                start, minutes = datetime.strptime(parts[4], "%Y-%m-%d:%H-%M").replace(tzinfo=timezone.utc).timestamp(), int(parts[3])
            except ValueError:
                return self.send(404, {"error": "bad timeshift"})
            if not item["catchup"] or not time.time() - item["catchup"] * 86400 <= start <= time.time():
                return self.send(404, {"error": "no archive for that channel and time"})
            seed += f":{parts[4]}:{minutes}"
        live = kind == "live"
        if seg is not None:
            if not live and seg >= VOD_SEGMENTS:
                return self.send(404, {"error": "no such segment"})
            return self.send_ranged(blob(f"{seed}/{seg}", 18800), "video/mp2t")
        if ext == "m3u8":
            return self.send(200, hls(sid, live), CTYPES["m3u8"])
        if live:
            return self.send_live(seed)
        self.send_ranged(blob(seed, 262144 + sum(seed.encode()) * 37 % 65536), CTYPES.get(ext, "application/octet-stream"))


    def send_live(self, seed):
        """A live channel is a continuous stream with no length: it runs until the client leaves."""
        self.send_response(200)
        self.send_header("Content-Type", "video/mp2t")
        self.send_header("Connection", "close")
        self.end_headers()
        rnd = random.Random(seed)
        try:
            while not getattr(self, "head", False):
                self.wfile.write(rnd.randbytes(18800))
                self.wfile.flush()
                time.sleep(0.1)
        except OSError:
            pass
        self.close_connection = True


def serve(handler, port):
    srv = ThreadingHTTPServer(("127.0.0.1", port), handler)
    srv.daemon_threads = True
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    print(f"{handler.__name__} stub listening on http://127.0.0.1:{srv.server_address[1]}", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()


if __name__ == "__main__":
    if len(sys.argv) != 2 or not sys.argv[1].isdigit():
        sys.exit("usage: provider.py PORT")
    serve(Provider, int(sys.argv[1]))

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using RendaTia;
using Xunit;

// Tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaTia.Tests
{
    /// <summary>
    /// The program joined as its window joins it (core, server, Start, InitializeAsync), on a data
    /// folder of its own, with the cloud and DNS settings pointed at this machine.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public readonly string DataDir;
        public readonly CloudAndIptvManager Core;
        public readonly LocalApiAndProxyServer Server;
        public readonly HttpClient Http = new HttpClient();

        public TestApp(string cloudUrl = "http://127.0.0.1:9", string dataDir = null)
        {
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "rendatia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
            Environment.SetEnvironmentVariable("LANTAVAN_DNS", "127.0.0.1");
            Environment.SetEnvironmentVariable("LANTAVAN_API", cloudUrl);
            Core = new CloudAndIptvManager();
            Server = new LocalApiAndProxyServer(Core);
            Server.Start();
            Core.InitializeAsync().Wait();
        }

        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public Dictionary<string, object> Get(string pathAndQuery) =>
            (Dictionary<string, object>)Json.DeserializeObject(Http.GetStringAsync(Server.BaseUrl + pathAndQuery).Result);

        public Dictionary<string, object> Post(string path, object body)
        {
            var content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            var resp = Http.PostAsync(Server.BaseUrl + path, content).Result;
            return (Dictionary<string, object>)Json.DeserializeObject(resp.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Builds a catalog for a playlist the way a sync does, then makes it the active one.</summary>
        public PlaylistEntity AddPlaylist(PlaylistEntity pl, List<MediaCategoryEntity> cats, List<LiveChannelEntity> live,
            List<VodMovieEntity> movies, List<SeriesEntity> series, List<EpgProgramEntity> epg)
        {
            Core.Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, live, movies, series, epg);
            Core.State.playlists.Add(pl);
            Core.State.activePlaylistId = pl.id;
            Core.SaveState();
            return pl;
        }

        /// <summary>Pairs a line through the cloud stub's phone side and waits for its first sync to end.</summary>
        public Dictionary<string, object> Pair(Stubs stubs, Dictionary<string, object> line)
        {
            // The start opens a pairing session of its own when there is no playlist; later ones are asked for.
            string code = "";
            if (Core.State.playlists.Count > 0) code = (string)Get("/api/pair/refresh")["code"];
            else Until(() => (code = (string)Obj(Get("/api/state")["pairing"])["code"]) != "", "pairing code");
            stubs.Post("/pair/submit?code=" + Uri.EscapeDataString(code), line);
            Dictionary<string, object> active = null;
            Until(() =>
            {
                var state = Get("/api/state");
                active = state["activePlaylist"] as Dictionary<string, object>;
                return active != null && (string)active["name"] == (string)line["name"] && !(bool)state["isSyncing"] && Convert.ToInt64(active["lastSyncedAt"]) > 0;
            }, "pairing " + line["name"]);
            return active;
        }

        public static void Until(Func<bool> done, string what, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException(what);
                Thread.Sleep(200);
            }
        }

        public static object[] Arr(object o) => (object[])o;
        public static Dictionary<string, object> Obj(object o) => (Dictionary<string, object>)o;
        public static List<string> Field(object list, string key) => Arr(list).Select(x => Convert.ToString(Obj(x)[key])).ToList();

        public void Dispose()
        {
            Server.Dispose();
            Http.Dispose();
        }
    }
}

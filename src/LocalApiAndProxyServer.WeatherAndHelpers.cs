/*
 * Builds a weather summary for the caller's location and holds small static helpers used by the
 * request handlers. FetchLocalWeatherCachedAsync finds the location from the caller's IP address
 * and falls back to a fixed city if that fails. It then asks a forecast service for current
 * conditions and daily values, and caches the resulting anonymous object with a UTC timestamp in
 * fields shared with the rest of the server. The title helpers work as a pair for the top-10
 * matcher: BuildResolveSearchCandidates produces spelling variants of a title and TryParseYear
 * pulls out a four-digit year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RendaTia
{
    public partial class LocalApiAndProxyServer : IDisposable
    {
        /// <summary>
        /// Returns the cached object while it is younger than 15 minutes unless force is set. Any
        /// failure in lookup or parsing ends in an object with status "unavailable", which is never
        /// cached, so the next call tries again.
        /// </summary>
        private async Task<object> FetchLocalWeatherCachedAsync(bool force)
        {
            if (!force && _cachedWeather != null && (DateTime.UtcNow - _cachedWeatherAt).TotalMinutes < 15.0)
                return _cachedWeather;

            try
            {
                double lat = 0, lon = 0;
                string city = "", cc = "";

                // Sources are tried in order, and the loop stops at the first one giving a
                // non-empty city and a coordinate at least 0.01 from zero. Otherwise each later
                // source that returns an object overwrites all four fields.
                string[] ipSrc = new string[] { "https://ipwho.is/", "https://ipapi.co/json/" };
                foreach (string ipUrl in ipSrc)
                {
                    try
                    {
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        {
                            string ipJson = await _core.ApiHttp.GetStringAsync(ipUrl);
                            var ipData = NewJson().DeserializeObject(ipJson) as Dictionary<string, object>;
                            if (ipData == null) continue;
                            city = CloudAndIptvManager.Str(ipData, "city");
                            cc = CloudAndIptvManager.Str(ipData, "country_code");
                            double.TryParse(CloudAndIptvManager.Str(ipData, "latitude"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lat);
                            double.TryParse(CloudAndIptvManager.Str(ipData, "longitude"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lon);
                            // TryParse leaves 0 on a missing or unreadable coordinate, so the 0.01
                            // test treats 0,0 as a failed lookup and moves on to the next source.
                            if (!string.IsNullOrEmpty(city) && (Math.Abs(lat) > 0.01 || Math.Abs(lon) > 0.01)) break;
                        }
                    }
                    catch { }
                }

                // Only an empty city triggers the fallback; a city that came with zero coordinates
                // is kept together with those coordinates.
                if (string.IsNullOrEmpty(city))
                {
                    city = "London"; cc = "GB";
                    lat = 51.5072;
                    lon = -0.1276;
                }

                // The invariant culture keeps the decimal separator a dot on any machine locale,
                // and 0.#### rounds to four decimals, e.g. 51.50724 becomes 51.5072 and -0.1276
                // stays -0.1276.
                string wUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "https://api.open-meteo.com/v1/forecast?latitude={0:0.####}&longitude={1:0.####}&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day&daily=weather_code,temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=5", lat, lon);
                string wJson = await _core.ApiHttp.GetStringAsync(wUrl);
                var wData = NewJson().DeserializeObject(wJson) as Dictionary<string, object>;
                // Without a "current" object the method falls through to the "unavailable" result
                // instead of returning only daily data.
                object cObj; var cur = wData != null && wData.TryGetValue("current", out cObj) ? cObj as Dictionary<string, object> : null;
                if (cur != null)
                {
                    double tC = 0; double.TryParse(CloudAndIptvManager.Str(cur, "temperature_2m"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tC);
                    double fL = 0; double.TryParse(CloudAndIptvManager.Str(cur, "apparent_temperature"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out fL);
                    int rH = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "relative_humidity_2m"), 50);
                    double ws = 0; double.TryParse(CloudAndIptvManager.Str(cur, "wind_speed_10m"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ws);
                    int wc = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "weather_code"), 0);
                    bool isD = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "is_day"), 1) != 0;

                    var daysArr = new List<object>();
                    object dObj;
                    if (wData.TryGetValue("daily", out dObj))
                    {
                        var daily = dObj as Dictionary<string, object>;
                        if (daily != null)
                        {
                            // Each daily series is read as any enumerable and copied into a list
                            // of objects, so a missing key or a non-array value becomes null
                            // instead of throwing.
                            var times = daily.TryGetValue("time", out var t) ? (t as System.Collections.IEnumerable)?.Cast<object>().ToList() : null;
                            var codes = daily.TryGetValue("weather_code", out var wc2) ? (wc2 as System.Collections.IEnumerable)?.Cast<object>().ToList() : null;
                            var maxT = daily.TryGetValue("temperature_2m_max", out var mx) ? (mx as System.Collections.IEnumerable)?.Cast<object>().ToList() : null;
                            var minT = daily.TryGetValue("temperature_2m_min", out var mn) ? (mn as System.Collections.IEnumerable)?.Cast<object>().ToList() : null;
                            // Dates, maxima and minima are required, but codes are optional: a
                            // missing or short codes list gives code 0 for the affected days.
                            if (times != null && maxT != null && minT != null)
                            {
                                // At most four days are kept, and never more than the shortest
                                // required series; e.g. 5 dates, 5 maxima and 3 minima give 3
                                // days.
                                int take = Math.Min(4, Math.Min(times.Count, Math.Min(maxT.Count, minT.Count)));
                                for (int i = 0; i < take; i++)
                                {
                                    double dayMax = 0, dayMin = 0;
                                    double.TryParse(Convert.ToString(maxT[i], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dayMax);
                                    double.TryParse(Convert.ToString(minT[i], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dayMin);
                                    int dc = codes != null && i < codes.Count && int.TryParse(Convert.ToString(codes[i]), out var p) ? p : 0;
                                    daysArr.Add(new { date = Convert.ToString(times[i]) ?? "", code = dc, hi = dayMax, lo = dayMin });
                                }
                            }
                        }
                    }

                    // The property names here become the keys when the object is serialized; label
                    // is the WMOToLabel text for the current code.
                    var wObj = new
                    {
                        status = "ok",
                        city, country = cc,
                        tempC = tC, feels = fL, humidity = rH, windKmh = ws, code = wc, isDay = isD,
                        label = WMOToLabel(wc),
                        days = daysArr
                    };
                    // Cache time is set only on this success path, together with the object.
                    _cachedWeather = wObj;
                    _cachedWeatherAt = DateTime.UtcNow;
                    return wObj;
                }
            }
            catch { }
            return new { status = "unavailable" };
        }

        /// <summary>
        /// Checks three fixed install paths in order and returns the first that exists, or an empty
        /// string when none does.
        /// </summary>
        public static string FindVlcPath()
        {
            string[] candidates = new string[]
            {
                @"C:\Program Files\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files\DAUM\PotPlayer\PotPlayerMini64.exe"
            };
            return candidates.FirstOrDefault(File.Exists) ?? "";
        }

        /// <summary>
        /// Cancelling _cts first ends the accept loop and, through linked sources, every slot
        /// stream; listener errors are swallowed so the stream client is still disposed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); _listener.Close(); } catch { }
            _streamHttp.Dispose();
        }

        /// <summary>
        /// Replaces each character invalid in a file name with a space, trims spaces and then outer
        /// dots, and cuts to 90 characters; e.g. "  Movie: Part 1. " becomes "Movie  Part 1". Blank
        /// input, or input that cleans down to nothing, gives fallback.
        /// </summary>
        internal static string SanitizeDownloadComponent(string raw, string fallback = "Media")
        {
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string(raw.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim().Trim('.');
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : (cleaned.Length <= 90 ? cleaned : cleaned.Substring(0, 90));
        }

        /// <summary>
        /// Collects the trimmed string form of each non-blank item under key. A null dictionary, a
        /// missing key, a non-enumerable value or a plain string (which would enumerate as
        /// characters) all yield an empty list.
        /// </summary>
        internal static List<string> GetStringListFromPayload(Dictionary<string, object> d, string key)
        {
            var list = new List<string>();
            object value;
            if (d == null || !d.TryGetValue(key, out value)) return list;
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) return list;
            foreach (var item in enumerable)
            {
                var s = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
            }
            return list;
        }

        /// <summary>
        /// Adds both titles and their variants to a case-insensitive set, so repeats collapse. Each
        /// variant is derived only from the trimmed title, not from other variants; e.g. "The Fast
        /// &amp; Furious" gives itself, "The Fast and Furious" and "Fast &amp; Furious".
        /// </summary>
        internal static IEnumerable<string> BuildResolveSearchCandidates(string t1, string t2)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var add = new Action<string>(s =>
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var v = s.Trim();
                    set.Add(v);
                    if (v.Contains("&")) set.Add(v.Replace("&", "and"));
                    if (v.IndexOf(" and ", StringComparison.OrdinalIgnoreCase) >= 0)
                        set.Add(Regex.Replace(v, @"\band\b", "&", RegexOptions.IgnoreCase));
                    // The length test means "The X" keeps its article, so no one-letter remainder
                    // is added.
                    if (v.StartsWith("The ", StringComparison.OrdinalIgnoreCase) && v.Length > 5)
                        set.Add(v.Substring(4).Trim());
                }
            });
            add(t1);
            add(t2);
            return set;
        }

        /// <summary>
        /// Returns the first standalone year from 1900 to 2099, or 0; e.g. "Released 2014-05" gives
        /// 2014 because the hyphen is a word boundary, while "12014" gives 0.
        /// </summary>
        internal static int TryParseYear(string y)
        {
            if (string.IsNullOrWhiteSpace(y))
                return 0;
            var m = Regex.Match(y, @"\b(19\d\d|20\d\d)\b");
            if (!m.Success)
                return 0;
            int v;
            return int.TryParse(m.Value, out v) ? v : 0;
        }

        /// <summary>
        /// Groups WMO weather interpretation codes into labels; any code not listed, including
        /// negatives, falls to "Clear", which differs from the "Clear Sky" label for code 0.
        /// </summary>
        internal static string WMOToLabel(int code)
        {
            switch (code)
            {
                case 0: return "Clear Sky";
                case 1: case 2: return "Partly Cloudy";
                case 3: return "Overcast";
                case 45: case 48: return "Foggy";
                case 51: case 53: case 55: case 56: case 57: return "Drizzle";
                case 61: case 63: case 65: case 66: case 67: case 80: case 81: case 82: return "Rain";
                case 71: case 73: case 75: case 77: case 85: case 86: return "Snow";
                case 95: case 96: case 99: return "Thunderstorm";
                default: return "Clear";
            }
        }
    }
}

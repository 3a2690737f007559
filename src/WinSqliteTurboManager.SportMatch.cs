/*
 * Finds live channels likely to carry one sports match and ranks them, and maps a raw name to a
 * genre label. Candidates come from three queries on the opened catalogue, each run under that
 * database's QueryLock: channel names matched against team, broadcaster and known-channel tokens;
 * channels whose guide id is in a verified list; and guide programmes in the next six hours whose
 * titles name a team. Name hits collect in a dictionary keyed by stream id, and the two guide
 * steps remove any channel they claim from it. The best remaining name hits then get now/next
 * guide labels before everything is merged into one priority-ordered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTia
{
    /// <summary>
    /// Reads the playlist catalogue database with native SQLite.
    /// </summary>
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Each candidate becomes a (priority, channel, reason, programme, time range) entry; the
        /// result keeps each stream id's highest-priority entry, sorts all entries by priority
        /// descending and returns at most limit anonymous objects.
        /// </summary>
        public List<object> FindChannelsForSportMatch(
            PlaylistEntity pl, PlaylistUserOverlay overlay,
            string homeTeam, string awayTeam, string sport, string competition,
            List<string> broadcasts, List<string> knownChannels, int limit = 28,
            string homeFull = "", string awayFull = "",
            List<string> verifiedEpgIds = null, string verifiedProgram = "",
            bool isLiveMatch = false)
        {
            // Block non-F1 motorsports from F1 feed
            Func<string, bool> IsNonF1Motorsport = text =>
            {
                if (string.IsNullOrEmpty(text)) return false;
                // Lower-casing makes the keyword checks case-insensitive; null or empty text
                // counts as not a non-F1 motorsport.
                string low = text.ToLowerInvariant();
                return low.Contains("motogp") || low.Contains("moto2") || low.Contains("moto3") ||
                       low.Contains("nascar") || low.Contains("indycar") || low.Contains("superbike") ||
                       low.Contains("rally");
            };

            var opened = GetOpened(pl);
            var epgMatches = new List<(int pri, LiveChannelEntity ch, string reason, string prog, string range)>();
            // Without an opened catalogue nothing is queried and the result is an empty list.
            if (opened == null) return new List<object>();

            // The motorsport filter uses this wider flag (sport or competition), while step 1 adds
            // the F1 name tokens only when sport itself is "f1".
            var isF1 = string.Equals(sport, "f1", StringComparison.OrdinalIgnoreCase) || (competition ?? "").IndexOf("formula 1", StringComparison.OrdinalIgnoreCase) >= 0;
            var homeVariants = TeamNameVariants(homeTeam, homeFull); var awayVariants = TeamNameVariants(awayTeam, awayFull);
            // When TeamNameVariants yields nothing, the trimmed lower-case raw name becomes the
            // only variant, so a non-blank team still produces tokens.
            if (homeVariants.Count == 0 && !string.IsNullOrWhiteSpace(homeTeam)) homeVariants.Add(homeTeam.Trim().ToLowerInvariant());
            if (awayVariants.Count == 0 && !string.IsNullOrWhiteSpace(awayTeam)) awayVariants.Add(awayTeam.Trim().ToLowerInvariant());

            // Known channels and broadcasters are normalized, dropped below three characters,
            // de-duplicated ignoring case and capped at 16 and 12; verified guide ids are only
            // trimmed here and lower-cased when bound in step 2.
            var knownNorm = (knownChannels ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => LangNormalizeTeam(x)).Where(x => x.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToList();
            var broadcastNorm = (broadcasts ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => LangNormalizeTeam(x)).Where(x => x.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
            var epgIds = (verifiedEpgIds ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToList();

            // A null result means no category restriction; every query below skips the category
            // check in that case.
            var allowed = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var hidden = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            // Several controls can target one channel; only the first per id, compared ignoring
            // case, is passed to BuildLiveEntity.
            var ctrl = overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL")
                                            .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Trailing slashes are trimmed and the credentials are URL-escaped so they can sit as
            // path segments in "/live/<user>/<pass>/".
            var cleanBase = (pl.serverUrl ?? "").TrimEnd('/'); var user = Uri.EscapeDataString(pl.username ?? ""); var pass = Uri.EscapeDataString(pl.password ?? "");
            var format = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            // The fallback suffix is the other of the two formats: "m3u8" falls back to ".ts", and
            // any other format, such as "ts", falls back to ".m3u8".
            var liveBase = cleanBase + "/live/" + user + "/" + pass + "/"; var fmtSuffix = "." + format; var fallbackSuffix = format == "m3u8" ? ".ts" : ".m3u8";

            // Name hits keyed by stream id, so a channel found for several reasons is kept once;
            // the best of them get guide labels in step 4.
            var byId = new Dictionary<string, (LiveChannelEntity ch, int pri, string reason)>(StringComparer.OrdinalIgnoreCase);

            // 1) Name contains any token of the two squad tokens or the broadcaster alias.
            var nameTokens = new List<string>();
            nameTokens.AddRange(homeVariants.Take(2)); nameTokens.AddRange(awayVariants.Take(2));
            // A known channel's token is the text after its last '|', else after its last ':',
            // else the whole value; "xx | name" gives "name".
            foreach (var kc in knownNorm.Take(8)) { var token = kc.Contains("|") ? kc.Split('|').Last().Trim() : kc.Contains(":") ? kc.Split(':').Last().Trim() : kc; if (token.Length >= 3) nameTokens.Add(token); }
            foreach (var bc in broadcastNorm.Take(6)) if (bc.Length >= 3) nameTokens.Add(bc);
            if ((sport ?? "").Equals("f1", StringComparison.OrdinalIgnoreCase)) { nameTokens.Add("F1"); nameTokens.Add("SKY SPORTS F1"); }
            // The cap of 14 bounds the number of LIKE placeholders in the generated OR clause.
            nameTokens = nameTokens.Distinct(StringComparer.OrdinalIgnoreCase).Where(x => x.Length >= 2).Take(14).ToList();

            if (nameTokens.Count > 0)
            {
                // Expand to 450 so that Take(28) has headroom to pick the real squad/broadcaster winners.
                var ws = string.Join(" OR ", nameTokens.Select(_ => "name LIKE ?"));
                // Each token is bound as "%token%", in the same order as the placeholders.
                var sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE (" + ws + ") LIMIT 450";
                // Rows are dropped when hidden, outside the allowed categories, locked, or non-F1
                // motorsport in F1 mode. The score ladder takes the first rule that applies: both
                // teams 960, known channel plus a team or event-like category 920, one team plus
                // such a category 880, known channel alone 850, broadcaster 680, one team alone
                // 610. A score of zero leaves the channel out, and a repeated stream id overwrites
                // its earlier entry.
                lock(opened.QueryLock){ var st = NativeSqlite.Prepare(opened.DbHandle, sql); if (st!=IntPtr.Zero){ try { for (int i=0;i<nameTokens.Count;i++) NativeSqlite.BindText(st, i+1, "%"+nameTokens[i]+"%"); while (NativeSqlite.sqlite3_step(st)==NativeSqlite.SQLITE_ROW) { var streamId=NativeSqlite.ColString(st,0); var cat=NativeSqlite.ColString(st,4); if(string.IsNullOrEmpty(streamId)||hidden.Contains(streamId)) continue; if(allowed!=null && !allowed.Contains(cat)) continue; var ch=BuildLiveEntity(opened, pl.id, st, cleanBase, user, pass, liveBase, fmtSuffix, fallbackSuffix, overlay, ctrl, null); if(ch.isLocked) continue; var chName=(ch.name??"").ToLowerInvariant(); var chNorm=LangNormalizeTeam(ch.name??""); var catName=(ch.categoryName??"").ToLowerInvariant(); if(isF1 && (IsNonF1Motorsport(chName)||IsNonF1Motorsport(catName))) continue; bool hitH=homeVariants.Count>0 && homeVariants.Any(t=>chNorm.Contains(t)); bool hitA=awayVariants.Count>0 && awayVariants.Any(t=>chNorm.Contains(t)); bool hitK=knownNorm.Any(k=>chNorm==k||chNorm.Contains(k)||k.Contains(chNorm)); bool hitCat=catName.Contains("ppv")||catName.Contains("event")||catName.Contains("match")||catName.Contains("team")||catName.Contains("f1")||catName.Contains("nba")||catName.Contains("nfl")||catName.Contains("nhl")||catName.Contains("mlb"); int score=0; string reason="OFFICIAL TV"; if(hitH&&hitA){score=960;reason="MATCH STREAM";} else if(hitK&&(hitH||hitA||hitCat)) {score=920;reason="TEAM STREAM";} else if((hitH||hitA)&&hitCat) {score=880;reason="TEAM STREAM";} else if(hitK) {score=850;reason=isLiveMatch?"LIVE CH":"VERIFIED CH";} else if(broadcastNorm.Any(b=>chNorm==b||chNorm.Contains(b))) {score=680;reason="OFFICIAL TV";} else if(hitH||hitA) {score=610;reason="TEAM STREAM";} if(score>0) byId[ch.streamId]=(ch,score,reason); } } finally { NativeSqlite.sqlite3_finalize(st); } } }
            }
            // 2) Verified EPG ids are a strong signal.
            if (epgIds.Count > 0)
            {
                var ws = string.Join(",", epgIds.Select(_ => "?"));
                // Both the column and the bound ids are lower-cased, so verified ids match
                // ignoring case.
                var sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE lower(epgId) IN (" + ws + ") LIMIT 120";
                // Priority is 940 for a live match and 885 otherwise, and the programme label
                // falls back to "home vs away". Removing the stream id from byId means the EPG
                // entry replaces that channel's name hit, even one with a higher score.
                lock(opened.QueryLock){ var st = NativeSqlite.Prepare(opened.DbHandle, sql); if (st!=IntPtr.Zero){ try { for (int i=0;i<epgIds.Count;i++) NativeSqlite.BindText(st, i+1, epgIds[i].ToLowerInvariant()); while (NativeSqlite.sqlite3_step(st)==NativeSqlite.SQLITE_ROW) { var streamId=NativeSqlite.ColString(st,0); var cat=NativeSqlite.ColString(st,4); if(string.IsNullOrEmpty(streamId)||hidden.Contains(streamId)) continue; if(allowed!=null && !allowed.Contains(cat)) continue; var ch=BuildLiveEntity(opened, pl.id, st, cleanBase, user, pass, liveBase, fmtSuffix, fallbackSuffix, overlay, ctrl, null); if(ch.isLocked) continue; if(isF1 && (IsNonF1Motorsport(ch.name)||IsNonF1Motorsport(ch.categoryName))) continue; int matchPri=isLiveMatch? 940:885; string reasonTxt=isLiveMatch? "LIVE EPG" : "VERIFIED CH"; string progTxt=(!string.IsNullOrWhiteSpace(verifiedProgram))? verifiedProgram : (homeTeam+" vs "+awayTeam); string rangeTxt=isLiveMatch? "LIVE NOW" : ""; epgMatches.Add((matchPri, ch, reasonTxt, progTxt, rangeTxt)); byId.Remove(ch.streamId); } } finally { NativeSqlite.sqlite3_finalize(st); } } }
            }

            // 3) Scan EPG title table directly for programmes in the next six hours
            //    mentioning the squad names. This is the last-resort net for feeds whose
            //    channel names don't contain any useful tokens.
            var scanOpened = GetOpenedForEpg(pl) ?? opened;
            // At most four team variants are used, so the title clause stays small.
            var epgScanNames = homeVariants.Concat(awayVariants).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
            if (scanOpened != null && epgScanNames.Count > 0)
            {
                var nowUtc = DateTimeOffset.UtcNow; var curEpoch = nowUtc.ToUnixTimeSeconds();
                // The window is [now, now + 6 h); a programme overlaps it when it ends after now
                // and starts before the end, so one that began an hour ago and is still running
                // qualifies.
                long winEnd = curEpoch + 6 * 3600;
                var titlePatterns = epgScanNames.Select(_ => "title LIKE ?");
                var sql = "SELECT channelEpgId, startEpochSec, endEpochSec, title FROM epg_programs WHERE endEpochSec > ? AND startEpochSec < ? AND (" + string.Join(" OR ", titlePatterns) + ") ORDER BY startEpochSec ASC LIMIT 220";
                var found = new Dictionary<string, (long startS, long endS, string titleClean, bool hasBoth)>(StringComparer.OrdinalIgnoreCase);
                // Parameters 1 and 2 are the window bounds and the title patterns start at 3. Rows
                // arrive earliest first, so each guide channel keeps its first programme unless a
                // later one names both teams.
                lock(scanOpened.QueryLock){ var st = NativeSqlite.Prepare(scanOpened.DbHandle, sql); if (st!=IntPtr.Zero){ try { NativeSqlite.sqlite3_bind_int64(st,1,curEpoch); NativeSqlite.sqlite3_bind_int64(st,2,winEnd); for (int i=0;i<epgScanNames.Count;i++) NativeSqlite.BindText(st, i+3, "%"+epgScanNames[i]+"%"); while (NativeSqlite.sqlite3_step(st)==NativeSqlite.SQLITE_ROW) { var chId=NativeSqlite.ColString(st,0); long sS=NativeSqlite.ColLong(st,1); long eS=NativeSqlite.ColLong(st,2); var title=NativeSqlite.ColString(st,3); if(string.IsNullOrEmpty(chId)||string.IsNullOrEmpty(title)) continue; var titleLow=title.ToLowerInvariant(); bool hM=homeVariants.Count>0 && homeVariants.Any(t=>titleLow.Contains(t)); bool hA=awayVariants.Count>0 && awayVariants.Any(t=>titleLow.Contains(t)); if(!hM && !hA) continue; bool both=hM && hA; if(!found.TryGetValue(chId,out var prev) || (both && !prev.hasBoth)) found[chId]=(sS,eS,title,both); } } finally { NativeSqlite.sqlite3_finalize(st); } } }
                if (found.Count > 0)
                {
                    // At most 90 guide channel ids are looked up; IN here compares epgId exactly,
                    // unlike the lower-cased match in step 2.
                    var chIds = found.Keys.Take(90).ToList();
                    var ws = string.Join(",", chIds.Select(_ => "?"));
                    var chSql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE epgId IN (" + ws + ") LIMIT 220";
                    // Priority: both teams airing now 990, both later 870, one team now 810, one
                    // team later 730. The range is shown as local "HH:mm – HH:mm".
                    lock(opened.QueryLock){ var st = NativeSqlite.Prepare(opened.DbHandle, chSql); if (st!=IntPtr.Zero){ try { for (int i=0;i<chIds.Count;i++) NativeSqlite.BindText(st, i+1, chIds[i]); while (NativeSqlite.sqlite3_step(st)==NativeSqlite.SQLITE_ROW) { var streamId=NativeSqlite.ColString(st,0); var cat=NativeSqlite.ColString(st,4); if(string.IsNullOrEmpty(streamId)||hidden.Contains(streamId)) continue; if(allowed!=null && !allowed.Contains(cat)) continue; var ch=BuildLiveEntity(opened, pl.id, st, cleanBase, user, pass, liveBase, fmtSuffix, fallbackSuffix, overlay, ctrl, null); if(ch.isLocked) continue; if(!found.TryGetValue(ch.epgChannelId??"", out var m)) continue; bool nowish= m.startS<=curEpoch && m.endS>=curEpoch; int pri= m.hasBoth? (nowish?990:870) : (nowish?810:730); string reason= nowish?"LIVE EPG":"NEXT"; var range= DateTimeOffset.FromUnixTimeSeconds(m.startS).ToLocalTime().ToString("HH:mm") + " – " + DateTimeOffset.FromUnixTimeSeconds(m.endS).ToLocalTime().ToString("HH:mm"); epgMatches.Add((pri, ch, reason, m.titleClean, range)); byId.Remove(ch.streamId); } } finally { NativeSqlite.sqlite3_finalize(st); } } }
                }
            }

            // 4) The best name hits get now/next EPG labels.
            var final = byId.Values.OrderByDescending(x => x.pri).Take(40).Select(x => x.ch).ToList();
            // Only the 40 highest-scoring name hits still in byId after the guide steps get
            // labels.
            if (final.Count > 0)
            {
                // This reads the guide from the EPG database when one was opened and otherwise
                // from the catalogue.
                AttachNowNextEpg(scanOpened ?? opened, pl.id, final);
                // The programme label falls back from the current title to the next title, then
                // the category name, then empty; a time range is shown only when a current
                // programme exists.
                foreach (var ch in final) { var match = byId[ch.streamId]; string progLabel=ch.nowProgram?.title ?? ch.nextProgram?.title ?? ch.categoryName ?? ""; string rngLabel=(ch.nowProgram==null)?"":DateTimeOffset.FromUnixTimeSeconds(ch.nowProgram.startEpochSec).ToLocalTime().ToString("HH:mm")+" – "+DateTimeOffset.FromUnixTimeSeconds(ch.nowProgram.endEpochSec).ToLocalTime().ToString("HH:mm"); epgMatches.Add((match.pri, ch, match.reason, progLabel, rngLabel)); }
            }

            // OrderByDescending is a stable sort, so entries with equal priority keep the order in
            // which they were added: verified ids first, then title scans, then name hits.
            return epgMatches.GroupBy(h => h.ch.streamId, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(x => x.pri).First()).OrderByDescending(x => x.pri).Take(limit)
                .Select(x => new { x.ch, x.reason, x.prog, x.range, x.pri }).ToList<object>();
        }

        /// <summary>
        /// Patterns are tried in the order of PlatformGenrePatterns and the first match wins; an
        /// empty name goes straight to the defaults.
        /// </summary>
        private static string ClassifyPlatformGenre(string rawName, string kind)
        {
            if (!string.IsNullOrEmpty(rawName))
            {
                foreach (var (label, re) in PlatformGenrePatterns)
                    if (re.IsMatch(rawName)) return label;
            }
            // Any kind other than "VOD" or "SERIES", including null, gets "Live Channels".
            if (kind == "VOD") return "Featured Movies";
            if (kind == "SERIES") return "Featured Series";
            return "Live Channels";
        }
    }
}

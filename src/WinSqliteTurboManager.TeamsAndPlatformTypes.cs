/*
 * Breaks team names into comparable word tokens and defines the records that describe media
 * platforms and their links to catalog categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RendaTia
{
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Returns the tokens of the short and full names together, so a word found in both appears
        /// once; duplicates are matched ignoring case, the first spelling is kept, and tokens under
        /// three characters are dropped.
        /// </summary>
        internal static List<string> TeamNameVariants(string raw, string fullRaw = "")
        {
            // Generic club and motorsport words that would make unrelated teams look alike; they
            // are compared ignoring case.
            var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "fc", "cf", "sc", "ac", "afc", "club", "real", "deportivo", "sporting", "united", "city", "town",
                "rovers", "athletic", "atletico", "calcio", "team", "the", "and", "grand", "prix", "race"
            };

            string combined = (raw + " " + fullRaw).Trim();
            // If both names are blank, an empty list is returned without running the split.
            if (string.IsNullOrWhiteSpace(combined)) return new List<string>();

            return _rxSportNonAlnum.Split(LangNormalizeTeam(combined))
                .Where(t => t.Length >= 3 && !stop.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---------------------------------------------------------
        // MEDIA PLATFORMS
        // ---------------------------------------------------------
        private sealed class PlatformDef
        {
            public string Id;
            public string Name;
            public string BrandColor;
            public string LogoKey;
            public int Order;
            public Regex Pattern;
        }

        private sealed class PlatformCatLink
        {
            public string PlatformId;
            public string Kind;       // vod | series
            public string CategoryId;
            public string GenreName;
            public string RawName;
            public int ItemCount;
        }
    }
}

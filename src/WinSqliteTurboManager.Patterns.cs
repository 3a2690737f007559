/*
 * Supplies compiled regex tables that match media channel or group titles to a streaming platform
 * or studio (MediaPlatformDefs) and to genre, language and quality labels (PlatformGenrePatterns),
 * plus a detector for Arabic letters. It also provides LangNormalizeTeam, which turns a raw sports
 * team or fixture string into a lowercase, space-separated key. That method runs the three
 * _rxSport regexes in a fixed order after folding emoji, diacritics and case. All state is static
 * and read-only, so the tables are built once per process and shared by every instance of the
 * partial class.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RendaTia {
    public partial class WinSqliteTurboManager {
        /// <summary>
        /// IgnoreCase lets the Latin literals below match any casing, and it also applies inside
        /// character classes, so [^a-z] excludes A–Z as well. Arabic letters have no case and are
        /// unaffected. Compiled costs a one-time build per regex in exchange for faster matching.
        /// </summary>
        private const RegexOptions PatternOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        /// <summary>
        /// Has no IgnoreCase, so it depends on LangNormalizeTeam lowercasing the text first. It
        /// strips one or more leading 2–4 letter tags, each followed by | or :. For example, "uk
        /// | en: arsenal v city" becomes "arsenal v city". A dash is left alone, since it also
        /// joins the two teams of a fixture, as in "psg - lyon".
        /// </summary>
        private static readonly Regex _rxSportPrefix = new Regex(@"^(?:[a-z]{2,4}\s*[|:]\s*)+", RegexOptions.Compiled);
        /// <summary>
        /// Removes quality tags only when they stand as whole words, so "hd" is stripped from "city
        /// hd" but not from "hdtv". Each tag becomes a space rather than nothing, so the words on
        /// either side never fuse. This regex is case-sensitive, so it relies on the text already
        /// being lowercased.
        /// </summary>
        private static readonly Regex _rxSportQual = new Regex(@"\b(?:fhd|uhd|4k|8k|hd|sd|hevc|raw|vip|lq)\b", RegexOptions.Compiled);
        /// <summary>
        /// Matches any run of characters that are not a–z, 0–9 or in the Arabic block
        /// U+0600–U+06FF, and the caller replaces each run with one space. For example, "psg -
        /// lyon!" becomes "psg lyon ". Uppercase letters fall outside the class, which is another
        /// reason lowercasing has to come first.
        /// </summary>
        private static readonly Regex _rxSportNonAlnum = new Regex(@"[^a-z0-9\u0600-\u06ff]+", RegexOptions.Compiled);

        /// <summary>
        /// Each entry pairs display metadata with a pattern, and Order runs from 1 to 38 in array
        /// order. Latin names are wrapped in (?:^|[^a-z])…(?:[^a-z]|$) rather than \b, so digits,
        /// punctuation and non-Latin characters count as separators. For example, "netflix4k"
        /// matches, but "tod" inside "today" does not. Arabic alternatives have no such guard and
        /// match anywhere in the text. The same title can match more than one entry, such as "sky
        /// showtime" for Showtime and Sky.
        /// </summary>
        private static readonly PlatformDef[] MediaPlatformDefs = new PlatformDef[] {
            new PlatformDef { Id = "netflix", Name = "Netflix", BrandColor = "#E50914", LogoKey = "netflix", Order = 1,
                Pattern = new Regex(@"(?:^|[^a-z])netflix(?:[^a-z]|$)|نتفليكس|نتفلكس|نيتفليكس", PatternOptions) },
            new PlatformDef { Id = "disney", Name = "Disney+", BrandColor = "#113CCF", LogoKey = "disney", Order = 2,
                Pattern = new Regex(@"(?:^|[^a-z])disney(?:\+| plus| movies| series| kids| channel| junior| xd)?(?:[^a-z]|$)|ديزني|ديزنى", PatternOptions) },
            new PlatformDef { Id = "hbo_max", Name = "HBO / Max", BrandColor = "#002BE2", LogoKey = "hbo_max", Order = 3,
                Pattern = new Regex(@"(?:^|[^a-z])hbo(?:\s*max)?(?:[^a-z]|$)|(?:^|[^a-z])max\s+(?:originals?|movies?|series|ppv|network)(?:[^a-z]|$)|اتش بي او|إتش بي أو", PatternOptions) },
            new PlatformDef { Id = "prime", Name = "Prime Video", BrandColor = "#00A8E1", LogoKey = "prime", Order = 4,
                Pattern = new Regex(@"(?:^|[^a-z])(?:amazon|amazone)(?:\s+prime)?(?:[^a-z]|$)|(?:^|[^a-z])prime(?:\+|\s+video|\s+movies|\s+series|\s+original|\s+ppv|\s+4k|\s+raw|\s+ᴿᴬᵂ|\s+⁴ᴷ|\s+³⁸⁴⁰)(?:[^a-z]|$)|(?:^|\|\s*)prime\s*$|(?:^|[^a-z])(?:us|uk|ca|fr|es|de|it|nl|ar|nordic|germany|españa|pt/br)[\s|:-]+prime(?:\+|[^a-z]|$)|أمازون|امازون|برايم فيديو", PatternOptions) },
            new PlatformDef { Id = "apple_tv", Name = "Apple TV+", BrandColor = "#F5F5F7", LogoKey = "apple_tv", Order = 5,
                Pattern = new Regex(@"(?:^|[^a-z])apple(?:\s*tv|\s*\+|\s+movies|\s+series|\s+kids|\s+original|\s+4k|\s+⁴ᴷ)(?:[^a-z]|$)|أبل تي في|ابل تي في|آبل تي في", PatternOptions) },
            new PlatformDef { Id = "hulu", Name = "Hulu", BrandColor = "#1CE783", LogoKey = "hulu", Order = 6,
                Pattern = new Regex(@"(?:^|[^a-z])hulu(?:[^a-z]|$)|هولو", PatternOptions) },
            new PlatformDef { Id = "osn", Name = "OSN+", BrandColor = "#6C2EB9", LogoKey = "osn", Order = 7,
                Pattern = new Regex(@"(?:^|[^a-z])osn(?:\+|[^a-z]|$)|الشوتايم|أو إس إن", PatternOptions) },
            new PlatformDef { Id = "bein", Name = "beIN Sports", BrandColor = "#5C2D91", LogoKey = "bein", Order = 8,
                Pattern = new Regex(@"(?:^|[^a-z])bein(?:\s*sports?|\s*movies?|\s*cinema|\s*extra|\s*max|\s*series|\s*box|[^a-z]|$)|بي\s*ان|بي\s*إن|البين", PatternOptions) },
            new PlatformDef { Id = "shahid", Name = "Shahid", BrandColor = "#00D67D", LogoKey = "shahid", Order = 9,
                Pattern = new Regex(@"(?:^|[^a-z])shahid(?:\s*vip|[^a-z]|$)|(?:^|\s|[-|])شاهد(?:\s|$|[-|])", PatternOptions) },
            new PlatformDef { Id = "paramount", Name = "Paramount+", BrandColor = "#0064FF", LogoKey = "paramount", Order = 10,
                Pattern = new Regex(@"(?:^|[^a-z])paramount(?:\+|[^a-z]|$)|باراماونت", PatternOptions) },
            new PlatformDef { Id = "peacock", Name = "Peacock", BrandColor = "#F5A623", LogoKey = "peacock", Order = 11,
                Pattern = new Regex(@"(?:^|[^a-z])peacock(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "starzplay", Name = "STARZPLAY", BrandColor = "#E50943", LogoKey = "starzplay", Order = 12,
                Pattern = new Regex(@"(?:^|[^a-z])starz(?:\s*play)?(?:[^a-z]|$)|ستارز\s*بلاي", PatternOptions) },
            new PlatformDef { Id = "showtime", Name = "Showtime", BrandColor = "#C8102E", LogoKey = "showtime", Order = 13,
                Pattern = new Regex(@"(?:^|[^a-z])(?:sky\s*)?showtime(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "discovery", Name = "Discovery+", BrandColor = "#2175D9", LogoKey = "discovery", Order = 14,
                Pattern = new Regex(@"(?:^|[^a-z])discovery(?:\+|[^a-z]|$)|ديسكفري|دسكفري", PatternOptions) },
            new PlatformDef { Id = "watch_it", Name = "WATCH IT", BrandColor = "#00B8FF", LogoKey = "watch_it", Order = 15,
                Pattern = new Regex(@"(?:^|[^a-z])watch\s*it(?:[^a-z]|$)|واتش\s*ات|واتش\s*إت", PatternOptions) },
            new PlatformDef { Id = "crunchyroll", Name = "Crunchyroll", BrandColor = "#F47521", LogoKey = "crunchyroll", Order = 16,
                Pattern = new Regex(@"(?:^|[^a-z])crunchyroll(?:[^a-z]|$)|كرانشي\s*رول", PatternOptions) },
            new PlatformDef { Id = "marvel", Name = "Marvel Studios", BrandColor = "#ED1D24", LogoKey = "marvel", Order = 17,
                Pattern = new Regex(@"(?:^|[^a-z])marvel(?:[^a-z]|$)|مارفل", PatternOptions) },
            new PlatformDef { Id = "dc", Name = "DC Studios", BrandColor = "#0476F2", LogoKey = "dc", Order = 18,
                Pattern = new Regex(@"(?:^|[^a-z])dc\s+(?:studios?|comics?|movies?|universe|series)(?:[^a-z]|$)|marvel\s+vs\s+dc", PatternOptions) },
            new PlatformDef { Id = "pixar", Name = "Pixar", BrandColor = "#E5E7EB", LogoKey = "pixar", Order = 19,
                Pattern = new Regex(@"(?:^|[^a-z])pixar(?:[^a-z]|$)|بيكسار", PatternOptions) },
            new PlatformDef { Id = "warner", Name = "Warner Bros.", BrandColor = "#0055B8", LogoKey = "warner", Order = 20,
                Pattern = new Regex(@"(?:^|[^a-z])warner(?:\s+bros\.?)?(?:[^a-z]|$)|وارنر", PatternOptions) },
            new PlatformDef { Id = "universal", Name = "Universal", BrandColor = "#C4A462", LogoKey = "universal", Order = 21,
                Pattern = new Regex(@"(?:^|[^a-z])universal(?:\s+pictures|\s+studios|\s+movies|\s+\+)?(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "dreamworks", Name = "DreamWorks", BrandColor = "#1E6BFF", LogoKey = "dreamworks", Order = 22,
                Pattern = new Regex(@"(?:^|[^a-z])dreamworks(?:[^a-z]|$)|دريم\s*ووركس", PatternOptions) },
            new PlatformDef { Id = "sony", Name = "Sony Pictures", BrandColor = "#E5E7EB", LogoKey = "sony", Order = 23,
                Pattern = new Regex(@"(?:^|[^a-z])sony(?:\s+pictures|\s+movies|\s+liv|\s+max|\s+channel)(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "lionsgate", Name = "Lionsgate", BrandColor = "#D4AF37", LogoKey = "lionsgate", Order = 24,
                Pattern = new Regex(@"(?:^|[^a-z])lionsgate(?:\+|[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "natgeo", Name = "National Geographic", BrandColor = "#FFCC00", LogoKey = "natgeo", Order = 25,
                Pattern = new Regex(@"(?:^|[^a-z])(?:nat\s*geo|national\s+geographic)(?:[^a-z]|$)|ناشيونال\s*جيوغرافيك", PatternOptions) },
            new PlatformDef { Id = "nickelodeon", Name = "Nickelodeon", BrandColor = "#FF6B00", LogoKey = "nickelodeon", Order = 26,
                Pattern = new Regex(@"(?:^|[^a-z])nickelodeon(?:[^a-z]|$)|نيكلوديون", PatternOptions) },
            new PlatformDef { Id = "cartoon_network", Name = "Cartoon Network", BrandColor = "#E5E7EB", LogoKey = "cartoon_network", Order = 27,
                Pattern = new Regex(@"(?:^|[^a-z])cartoon\s+network(?:[^a-z]|$)|كرتون\s*نتورك", PatternOptions) },
            new PlatformDef { Id = "sky", Name = "Sky", BrandColor = "#0072C9", LogoKey = "sky", Order = 28,
                Pattern = new Regex(@"(?:^|[^a-z])sky\s+(?:cinema|sports?|movies?|atlantic|box|originals?|store|kids|news|uk|de|it|nz|4k|uhd)(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "canal_plus", Name = "CANAL+", BrandColor = "#F5F5F7", LogoKey = "canal_plus", Order = 29,
                Pattern = new Regex(@"(?:^|[^a-z])canal\s*\+(?:[^a-z]|$)|(?:^|[^a-z])canal\s+plus(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "bbc", Name = "BBC iPlayer", BrandColor = "#FF4C98", LogoKey = "bbc", Order = 30,
                Pattern = new Regex(@"(?:^|[^a-z])bbc(?:\s+iplayer|\s+earth|\s+first|\s+studios|\s+britbox)?(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "viaplay", Name = "Viaplay", BrandColor = "#F6265E", LogoKey = "viaplay", Order = 31,
                Pattern = new Regex(@"(?:^|[^a-z])viaplay(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "mbc", Name = "MBC", BrandColor = "#00A859", LogoKey = "mbc", Order = 32,
                Pattern = new Regex(@"(?:^|[^a-z])mbc(?:[^a-z]|$)|ام\s*بي\s*سي|إم\s*بي\s*سي", PatternOptions) },
            new PlatformDef { Id = "rotana", Name = "Rotana", BrandColor = "#27AE60", LogoKey = "rotana", Order = 33,
                Pattern = new Regex(@"(?:^|[^a-z])rotana(?:[^a-z]|$)|روتانا", PatternOptions) },
            new PlatformDef { Id = "tod", Name = "TOD", BrandColor = "#00C896", LogoKey = "tod", Order = 34,
                Pattern = new Regex(@"(?:^|[^a-z])tod(?:\s+tv|\s+4k|\s+sport|\s+movies|\s+series)?(?:[^a-z]|$)(?!ay)", PatternOptions) },
            new PlatformDef { Id = "dazn", Name = "DAZN", BrandColor = "#F8F8F8", LogoKey = "dazn", Order = 35,
                Pattern = new Regex(@"(?:^|[^a-z])dazn(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "espn", Name = "ESPN+", BrandColor = "#D00000", LogoKey = "espn", Order = 36,
                Pattern = new Regex(@"(?:^|[^a-z])espn(?:\+|[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "ufc", Name = "UFC", BrandColor = "#D20A0A", LogoKey = "ufc", Order = 37,
                Pattern = new Regex(@"(?:^|[^a-z])ufc(?:[^a-z]|$)", PatternOptions) },
            new PlatformDef { Id = "wwe", Name = "WWE", BrandColor = "#E50914", LogoKey = "wwe", Order = 38,
                Pattern = new Regex(@"(?:^|[^a-z])wwe(?:[^a-z]|$)", PatternOptions) }
        };

        /// <summary>
        /// Pairs each genre label with a pattern. Unlike the platform patterns, most have no word
        /// guard, so they match substrings. For example, "k-drama" hits both Asian and Drama, and
        /// "kids?" hits inside any longer word. Language entries are anchored with ^, which without
        /// Multiline means the start of the whole string, and the code must be followed by a space,
        /// |, : or -. So "tr| dizi" is Turkish, but "tr" later in the text is not.
        /// </summary>
        private static readonly (string, Regex)[] PlatformGenrePatterns = new (string, Regex)[] {
            ("4K UHD", new Regex(@"4k|⁴ᴷ|3840|³⁸⁴⁰|2160|uhd|dolby\s*vision|ᴰᵒˡᵇʸ|hdr|⁸ᴷ|8k", PatternOptions)),
            ("Kids & Family", new Regex(@"kids?|family|junior|أطفال|اطفال|عائلي", PatternOptions)),
            ("Animation", new Regex(@"animat(?:ion|ed)|cartoon|رسوم\s*متحركة", PatternOptions)),
            ("Documentary", new Regex(@"docu(?:mentary|-?movies?|-?series)?|وثائقي", PatternOptions)),
            ("Stand-Up Comedy", new Regex(@"stand[\s-]*up|comedy|كوميدي", PatternOptions)),
            ("Anime", new Regex(@"anime|animi|أنمي|انمي", PatternOptions)),
            ("Reality", new Regex(@"reality|واقع", PatternOptions)),
            ("Action", new Regex(@"action|أكشن|اكشن", PatternOptions)),
            ("Drama", new Regex(@"drama|دراما", PatternOptions)),
            ("Horror", new Regex(@"horror|رعب", PatternOptions)),
            ("Thriller & Crime", new Regex(@"thriller|crime|إثارة|جريمة", PatternOptions)),
            ("Sci-Fi & Fantasy", new Regex(@"sci[\s-]*fi|fantasy|خيال", PatternOptions)),
            ("Romance", new Regex(@"romance|رومانسي", PatternOptions)),
            ("Music & Concerts", new Regex(@"music|concert|موسيقى", PatternOptions)),
            ("Podcast", new Regex(@"podcast", PatternOptions)),
            ("Adult Swim", new Regex(@"adult[\s-]*swim", PatternOptions)),
            ("Asian", new Regex(@"\basia\b|\basian\b|korean|k-drama|jp\s*-|اسيوي|كوري", PatternOptions)),
            ("Sports & PPV", new Regex(@"sport|ppv|bundesliga|f1|⚽|match|league|live\s+event", PatternOptions)),
            ("Arabic", new Regex(@"^ar[\s|:-]|mena|arabic|عربي|عربية|رمضان|خليجي|مصري", PatternOptions)),
            ("Turkish", new Regex(@"^tr[\s|:-]|turkish|تركي", PatternOptions)),
            ("French", new Regex(@"^(?:fr|france|qc)[\s|:-]|french|فرنسي", PatternOptions)),
            ("German", new Regex(@"^(?:de|germany)[\s|:-]|german|ألماني", PatternOptions)),
            ("Spanish", new Regex(@"^(?:es|españa|espana|latino|mx)[\s|:-]|spanish|أسباني", PatternOptions)),
            ("Portuguese", new Regex(@"^(?:pt|br|pt/br)[\s|:-]|portuguese", PatternOptions)),
            ("Greek", new Regex(@"^gr[\s|:-]|greek", PatternOptions)),
            ("Italian", new Regex(@"^(?:it|italy)[\s|:-]|italian", PatternOptions)),
            ("Nordic", new Regex(@"nordic|scand", PatternOptions)),
            ("Dolby Audio", new Regex(@"dolby\s*audio|ᴰᴼᴸᴮʸ", PatternOptions)),
            ("Cinema", new Regex(@"cinema|box\s*office|سينما", PatternOptions)),
            ("Originals", new Regex(@"original|أصلية|اصليه", PatternOptions)),
            ("24/7 Channels", new Regex(@"24/7|on\s*air|replay", PatternOptions))
        };

        /// <summary>
        /// Matches a single character in the Arabic block U+0600–U+06FF, the same range
        /// _rxSportNonAlnum keeps. IsMatch is therefore true if the text contains at least one such
        /// character.
        /// </summary>
        private static readonly Regex ArabicCharRx = new Regex(@"[\u0600-\u06FF]", RegexOptions.Compiled);

        /// <summary>
        /// Worked example: "UK | Réal Madrid HD" loses the accent to give "UK | Real Madrid HD",
        /// then lowercases to "uk | real madrid hd". The prefix strip leaves "real madrid hd", the
        /// quality strip leaves "real madrid  ", and collapsing and trimming give "real madrid".
        /// The result contains only a–z, 0–9, Arabic-block characters and single inner spaces. It
        /// can be empty, as "HD" becomes "".
        /// </summary>
        internal static string LangNormalizeTeam(string raw) {
            // Null, empty and whitespace-only input all return an empty string rather than null,
            // so callers can compare or concatenate the result without a null check.
            if (string.IsNullOrWhiteSpace(raw)) {
                return "";
            }

            // Each ball emoji becomes the letter "o", so it survives as a letter instead of being
            // turned into a space by the last step. The soccer ball is a single UTF-16 char, while
            // the other two are surrogate pairs, and string Replace handles both forms.
            string text = raw.Replace("⚽", "o").Replace("🏈", "o").Replace("🏀", "o");

            // Pure ASCII is already unchanged by FormKD and has no combining marks, so this scan
            // lets the common case skip normalization and the extra StringBuilder allocation.
            bool hasNonAscii = false;
            foreach (char ch in text) {
                if (ch > 127) {
                    hasNonAscii = true;
                    break;
                }
            }

            if (hasNonAscii) {
                // Compatibility decomposition splits accented letters into a base letter plus
                // combining marks. It also folds styled forms to plain ones: superscript modifier
                // letters such as "ᴴᴰ" become "HD", which the quality strip then removes, and
                // Arabic presentation forms become letters in the U+0600 block that the final step
                // keeps.
                string decomposed = text.Normalize(NormalizationForm.FormKD);
                var builder = new StringBuilder(decomposed.Length);
                foreach (char ch in decomposed) {
                    // Only NonSpacingMark characters are dropped, which covers Latin accents and
                    // Arabic short-vowel marks. Spacing and enclosing marks pass through here and
                    // are turned into spaces later if they fall outside the kept ranges.
                    if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) {
                        builder.Append(ch);
                    }
                }
                text = builder.ToString();
            }

            // The invariant culture keeps results the same on every machine; for example, under a
            // Turkish culture "I" would not lower to "i". This step must precede the three
            // regexes, because none of them ignores case.
            text = text.ToLowerInvariant();
            // This step must run before the non-alphanumeric collapse, because it needs the | and
            // : separators that the collapse would otherwise turn into spaces.
            text = _rxSportPrefix.Replace(text, "");
            text = _rxSportQual.Replace(text, " ");
            // Collapses every run of separators, including spaces left by the earlier steps, into
            // a single space. Trim then removes the space that a leading or trailing tag or symbol
            // leaves behind.
            return _rxSportNonAlnum.Replace(text, " ").Trim();
        }
    }
}

/*
 * Catalogue record types for series. SeriesEntity holds one series in a playlist with display,
 * metadata and user-flag fields and a cast list of CastMemberDto entries. SeasonInfoDto summarises
 * a season, and EpisodeItemDto describes one episode with its stream, container and progress
 * values. Strings start empty, lists start as new empty lists, and containerExtension starts as
 * "mp4".
 */
namespace RendaTia
{
    using System.Collections.Generic;
    public class SeriesEntity
    {
        #region السمات

        /// <summary>
        /// uid and seriesId are separate strings, and nothing in this class ties one to the other.
        /// </summary>
        public string uid
        {
            get; set;
        } = "";

        public long playlistId
        {
            get; set;
        }

        public string seriesId
        {
            get; set;
        } = "";

        public string name
        {
            get; set;
        } = "";

        public string cleanTitle
        {
            get; set;
        } = "";

        /// <summary>
        /// year is text, so the unset value is an empty string, not 0.
        /// </summary>
        public string year
        {
            get; set;
        } = "";

        /// <summary>
        /// Nullable, so a series without an id holds null, distinct from any stored number.
        /// </summary>
        public System.Nullable<int> tmdbId
        {
            get; set;
        }

        public string posterUrl
        {
            get; set;
        } = "";

        public string backdropUrl
        {
            get; set;
        } = "";

        public string clearLogoUrl
        {
            get; set;
        } = "";

        public string categoryId
        {
            get; set;
        } = "";

        public string categoryName
        {
            get; set;
        } = "";

        /// <summary>
        /// A double starting at 0, with no range enforced here.
        /// </summary>
        public double rating
        {
            get; set;
        }

        public string plot
        {
            get; set;
        } = "";

        public string tagline
        {
            get; set;
        } = "";

        /// <summary>
        /// genres is one string rather than a list, and this class fixes no separator.
        /// </summary>
        public string genres
        {
            get; set;
        } = "";

        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check unless a caller
        /// assigns null.
        /// </summary>
        public List<CastMemberDto> cast
        {
            get; set;
        } = new List<CastMemberDto>();

        public string director
        {
            get; set;
        } = "";

        public string trailerKey
        {
            get; set;
        } = "";

        public string editionLabel
        {
            get; set;
        } = "";

        public long lastModified
        {
            get; set;
        }

        public bool isAdult
        {
            get; set;
        }

        public bool isFavorite
        {
            get; set;
        }

        public bool isPinned
        {
            get; set;
        }

        public bool isLocked
        {
            get; set;
        }

        public long lastWatchedAt
        {
            get; set;
        }

        /// <summary>
        /// A separate flag; filling the metadata fields does not set it.
        /// </summary>
        public bool tmdbEnriched
        {
            get; set;
        }
        #endregion
    }
    
    public class CastMemberDto
    {
        #region السمات

        public string name
        {
            get; set;
        } = "";

        public string character
        {
            get; set;
        } = "";

        public string profileUrl
        {
            get; set;
        } = "";
        #endregion
    }
    
    /// <summary>
    /// episodeCount is stored, not counted from EpisodeItemDto entries.
    /// </summary>
    public class SeasonInfoDto
    {
        #region السمات

        public int seasonNumber
        {
            get; set;
        }

        public string name
        {
            get; set;
        } = "";

        public int episodeCount
        {
            get; set;
        }

        public string overview
        {
            get; set;
        } = "";
        #endregion
    }
    
    /// <summary>
    /// durationSecs is named in seconds, while the watch fields are named in milliseconds, so
    /// comparing them needs a factor of 1000; e.g. 1500 s is 1,500,000 ms.
    /// </summary>
    public class EpisodeItemDto
    {
        #region السمات

        public string id
        {
            get; set;
        } = "";

        public string seriesId
        {
            get; set;
        } = "";

        public int seasonNumber
        {
            get; set;
        }

        public int episodeNumber
        {
            get; set;
        }

        public string title
        {
            get; set;
        } = "";

        public string overview
        {
            get; set;
        } = "";

        public string stillUrl
        {
            get; set;
        } = "";

        public int durationSecs
        {
            get; set;
        }

        public double rating
        {
            get; set;
        }

        public string streamUrl
        {
            get; set;
        } = "";

        /// <summary>
        /// Defaults to "mp4" when no extension is set.
        /// </summary>
        public string containerExtension
        {
            get; set;
        } = "mp4";

        public long watchProgressMs
        {
            get; set;
        }

        public long watchDurationMs
        {
            get; set;
        }
        #endregion
    }
}

/*
 * One movie in a playlist's catalogue, with identity, display and metadata fields, a CastMemberDto
 * list, stream details, user flags and watch progress. It shares SeriesEntity's metadata fields
 * and adds a duration, a container extension, a stream URL, an added time and progress values.
 */
namespace RendaTia
{
    using System.Collections.Generic;
    public class VodMovieEntity
    {
        #region السمات

        public string uid
        {
            get; set;
        } = "";

        public long playlistId
        {
            get; set;
        }

        /// <summary>
        /// uid and streamId are separate strings, and nothing in this class derives one from the
        /// other.
        /// </summary>
        public string streamId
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

        public string year
        {
            get; set;
        } = "";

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

        public double rating
        {
            get; set;
        }

        /// <summary>
        /// Named in seconds while the watch fields are named in milliseconds: 90 minutes is 5400
        /// here and 5,400,000 there.
        /// </summary>
        public int durationSecs
        {
            get; set;
        }

        /// <summary>
        /// Starts as "mp4", while PlaylistEntity.streamFormat starts as "ts".
        /// </summary>
        public string containerExtension
        {
            get; set;
        } = "mp4";

        public string streamUrl
        {
            get; set;
        } = "";

        public long addedAt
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

        public string genres
        {
            get; set;
        } = "";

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

        /// <summary>
        /// Both progress values start at 0, so any ratio of progress to duration built from them
        /// must handle a zero duration; e.g. 1,800,000 of 5,400,000 is one third.
        /// </summary>
        public long watchProgressMs
        {
            get; set;
        }

        public long watchDurationMs
        {
            get; set;
        }

        public long lastWatchedAt
        {
            get; set;
        }

        /// <summary>
        /// A separate flag from the metadata fields; filling those does not set it.
        /// </summary>
        public bool tmdbEnriched
        {
            get; set;
        }
        #endregion
    }
}

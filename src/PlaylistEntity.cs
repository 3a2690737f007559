/*
 * One configured source of channels and media. It holds its type (XTREAM by default), server and
 * credential fields, M3U and EPG URLs, a MAC address, a default stream format, a category prefix
 * filter and turbo-key fields. It also carries status and lock flags, an optional expiry,
 * connection limits and item counts. Strings start empty except type, streamFormat and status.
 */
namespace RendaTia
{
    public class PlaylistEntity
    {
        #region السمات

        public long id
        {
            get; set;
        }

        public string name
        {
            get; set;
        } = "";

        public string type
        {
            get; set;
        } = "XTREAM";

        public string serverUrl
        {
            get; set;
        } = "";

        public string serverCode
        {
            get; set;
        } = "";

        /// <summary>
        /// One string here, whereas ServerCodeEntry.hosts is a list.
        /// </summary>
        public string serverHosts
        {
            get; set;
        } = "";

        public string username
        {
            get; set;
        } = "";

        public string password
        {
            get; set;
        } = "";

        public string m3uUrl
        {
            get; set;
        } = "";

        public string epgUrl
        {
            get; set;
        } = "";

        public string macAddress
        {
            get; set;
        } = "";

        public string streamFormat
        {
            get; set;
        } = "ts";

        /// <summary>
        /// When passed to OpenedCatalogDb.AllowedCategoryIds, an empty value or "ALL" lets every
        /// category through, and otherwise '|' or ',' separate the prefixes, e.g. "AR|FR".
        /// </summary>
        public string allowedPrefixes
        {
            get; set;
        } = "";

        public string customTurboKey
        {
            get; set;
        } = "";

        public string customTurboHash
        {
            get; set;
        } = "";

        public long customTurboBuiltAt
        {
            get; set;
        }

        public bool isActive
        {
            get; set;
        }

        public string status
        {
            get; set;
        } = "Active";

        public bool isLocked
        {
            get; set;
        }

        /// <summary>
        /// Nullable, so a missing value stays null, distinct from 0.
        /// </summary>
        public System.Nullable<long> expDateEpochSec
        {
            get; set;
        }

        /// <summary>
        /// maxConnections starts at 1 and activeConnections at 0; nothing here keeps the active
        /// count at or below the maximum.
        /// </summary>
        public int maxConnections
        {
            get; set;
        } = 1;

        public int activeConnections
        {
            get; set;
        }

        public long lastSyncedAt
        {
            get; set;
        }

        public int channelCount
        {
            get; set;
        }

        public int vodCount
        {
            get; set;
        }

        public int seriesCount
        {
            get; set;
        }
        #endregion
    }
}

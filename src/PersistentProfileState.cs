/*
 * Data shapes for saved profile state and server host settings. PersistentProfileState keeps the
 * active playlist id, the player settings, the playlists, multi-view slot references, and an
 * overlays map from string keys to PlaylistUserOverlay. An overlay gathers favourites, recent
 * channels, watch progress, media controls and enriched movie and series records. ServerCodeEntry
 * ties a code to a label, hosts and database URLs. ResolvedCloudHosts turns host names into https
 * base URLs, using built-in defaults.
 */
using System;
using System.Collections.Generic;

namespace RendaTia
{
    public class PlaylistUserOverlay
    {
        /// <summary>
        /// Every keyed collection in an overlay ignores case, so ids "AB1" and "ab1" count as one
        /// favourite.
        /// </summary>
        public HashSet<string> favChannels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> favMovies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> favSeries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per id, so recording an id again overwrites its value instead of adding a
        /// duplicate.
        /// </summary>
        public Dictionary<string, long> recentChannels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CloudMovieProgress> movieWatches { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<EpisodeWatchEntity> episodeWatches { get; set; } = new();
        public List<UserMediaControlEntity> mediaControls { get; set; } = new();
        public Dictionary<string, VodMovieEntity> enrichedMovies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SeriesEntity> enrichedSeries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public class MultiViewSlotRef
    {
        public int slotIndex { get; set; }
        public long playlistId { get; set; }
        public string streamId { get; set; } = "";
    }

    public class PersistentProfileState
    {
        public long activePlaylistId { get; set; }
        public long lastAppliedOverrideAt { get; set; }
        public PlayerSettings settings { get; set; } = new();
        public List<PlaylistEntity> playlists { get; set; } = new();
        /// <summary>
        /// overlays uses the default case-sensitive comparer, unlike the collections inside each
        /// overlay.
        /// </summary>
        public Dictionary<string, PlaylistUserOverlay> overlays { get; set; } = new();
        public List<MultiViewSlotRef> multiViewSlots { get; set; } = new();
    }

    public class ServerCodeEntry
    {
        public string code { get; set; } = "";
        public string label { get; set; } = "";
        public List<string> hosts { get; set; } = new();
        public string turboDbUrl { get; set; } = "";
        public string turboStorageDbUrl { get; set; } = "";
        public string turboDbMetaUrl { get; set; } = "";
        public long updatedAt { get; set; }
    }

    public class ResolvedCloudHosts
    {
        public string apiHost { get; set; } = "api.lantavan.example";
        public string storageHost { get; set; } = "";
        public string dbHost { get; set; } = "";
        public string webHost { get; set; } = "lantavan.example";
        public string fallbackHost { get; set; } = "fallback.lantavan.example";
        public string cdnHost { get; set; } = "";
        public string source { get; set; } = "default";
        public string ApiBaseUrl => "https://" + (string.IsNullOrEmpty(apiHost) ? "api.lantavan.example" : apiHost);
        /// <summary>
        /// webHost is used when set, otherwise apiHost, and the built-in web host if both are empty
        /// or null.
        /// </summary>
        public string WebPortalUrl => "https://" + (string.IsNullOrEmpty(webHost) ? (string.IsNullOrEmpty(apiHost) ? "lantavan.example" : apiHost) : webHost);
    }
}

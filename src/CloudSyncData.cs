/*
 * Plain data shapes for a synced snapshot of one user's state: id lists for favourites and recent
 * channels, per-movie progress entries, language and PIN strings, and whole playlist,
 * episode-watch and media-control records, stamped with updatedAt. Every list starts as a new
 * empty list and every string as empty, so a freshly built object has no null members until a
 * caller assigns one. CloudMovieProgress is the element type of movieWatchProgress.
 */
namespace RendaTia
{
    using System.Collections.Generic;
    
    
    public class CloudSyncData
    {
        #region السمات

        public List<string> favoriteChannelIds
        {
            get; set;
        } = new List<string>();

        public List<string> favoriteMovieIds
        {
            get; set;
        } = new List<string>();

        public List<string> favoriteSeriesIds
        {
            get; set;
        } = new List<string>();

        public List<string> recentChannelStreamIds
        {
            get; set;
        } = new List<string>();

        public List<CloudMovieProgress> movieWatchProgress
        {
            get; set;
        } = new List<CloudMovieProgress>();

        public string parentalPin
        {
            get; set;
        } = "";

        public string defaultSubtitleLanguage
        {
            get; set;
        } = "";

        public string defaultAudioLanguage
        {
            get; set;
        } = "";

        public List<PlaylistEntity> playlists
        {
            get; set;
        } = new List<PlaylistEntity>();

        public List<EpisodeWatchEntity> episodeWatches
        {
            get; set;
        } = new List<EpisodeWatchEntity>();

        public List<UserMediaControlEntity> mediaControls
        {
            get; set;
        } = new List<UserMediaControlEntity>();

        /// <summary>
        /// Has no initialiser, so it is 0 until set; nothing in this class compares or advances it.
        /// </summary>
        public long updatedAt
        {
            get; set;
        }
        #endregion
    }
    
    public class CloudMovieProgress
    {
        #region السمات

        public string streamId
        {
            get; set;
        } = "";

        public long progressMs
        {
            get; set;
        }

        public long durationMs
        {
            get; set;
        }

        public long lastWatchedAt
        {
            get; set;
        }
        #endregion
    }
}

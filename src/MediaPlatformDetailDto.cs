/*
 * Shapes for a platform page. The summary type carries counts and a brand colour, and the genre
 * type an id, name and count. The detail type joins one summary with movie, series and live genre
 * lists, the matching item lists, and the selected tab and genre. Every nested object and list is
 * created on construction, so none starts null.
 */
using System.Collections.Generic;

namespace RendaTia
{
    public class MediaPlatformSummaryDto
    {
        public string platformId { get; set; } = "";
        public string name { get; set; } = "";
        public string brandColor { get; set; } = "#FFFFFF";
        public string logoKey { get; set; } = "";
        public int sortOrder { get; set; } = 0;
        public int movieCount { get; set; } = 0;
        public int seriesCount { get; set; } = 0;
        public int liveCount { get; set; } = 0;
        /// <summary>
        /// totalCount is its own field, not computed from movieCount, seriesCount and liveCount,
        /// and nothing here keeps it equal to their sum.
        /// </summary>
        public int totalCount { get; set; } = 0;
    }

    public class MediaPlatformGenreDto
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public int count { get; set; } = 0;
    }

    public class MediaPlatformDetailDto
    {
        public MediaPlatformSummaryDto platform { get; set; } = new();
        public List<MediaPlatformGenreDto> movieGenres { get; set; } = new();
        public List<MediaPlatformGenreDto> seriesGenres { get; set; } = new();
        public List<MediaPlatformGenreDto> liveGenres { get; set; } = new();
        public List<VodMovieEntity> movies { get; set; } = new();
        public List<SeriesEntity> series { get; set; } = new();
        public List<LiveChannelEntity> liveChannels { get; set; } = new();
        /// <summary>
        /// selectedTab starts as "MOVIES" and selectedGenre as "ALL"; nothing in this class checks
        /// that they name a tab or genre present in the lists.
        /// </summary>
        public string selectedTab { get; set; } = "MOVIES";
        public string selectedGenre { get; set; } = "ALL";
    }
}

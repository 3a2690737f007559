/*
 * Records the viewing of one series episode within one playlist. It holds the series and episode
 * ids, season and episode numbers, display fields for showing the entry again, the URL to replay
 * it, and progress, duration and last-watched values. All strings start empty and all numbers at
 * 0, so an unset record has zero progress and an empty stream URL.
 */
namespace RendaTia
{
    public class EpisodeWatchEntity
    {
        #region السمات

        public long playlistId
        {
            get; set;
        }

        public string seriesId
        {
            get; set;
        } = "";

        public string seriesName
        {
            get; set;
        } = "";

        public string posterUrl
        {
            get; set;
        } = "";

        public string episodeId
        {
            get; set;
        } = "";

        public string title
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

        public string streamUrl
        {
            get; set;
        } = "";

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
        #endregion
    }
}

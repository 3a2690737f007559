/*
 * One live channel in a playlist. It holds identity and category fields, an EPG channel id,
 * catch-up settings, a stream URL with a fallback HLS URL and the user-agent and referrer strings
 * kept with it, and per-user favourite, pin, lock and adult flags. Three guide slots carry
 * EpgProgramEntity values for the current and following programmes.
 */
namespace RendaTia
{
    public class LiveChannelEntity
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

        public string streamId
        {
            get; set;
        } = "";

        public string name
        {
            get; set;
        } = "";

        public string logoUrl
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

        public int num
        {
            get; set;
        }

        public string epgChannelId
        {
            get; set;
        } = "";

        public bool hasCatchup
        {
            get; set;
        }

        /// <summary>
        /// catchupDays and hasCatchup are independent fields, so nothing here forces catchupDays to
        /// 0 when hasCatchup is false.
        /// </summary>
        public int catchupDays
        {
            get; set;
        }

        public string streamUrl
        {
            get; set;
        } = "";

        public string fallbackHlsUrl
        {
            get; set;
        } = "";

        public string userAgent
        {
            get; set;
        } = "";

        public string referrer
        {
            get; set;
        } = "";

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

        public bool isAdult
        {
            get; set;
        }

        public long lastWatchedAt
        {
            get; set;
        }

        /// <summary>
        /// The three guide slots have no initialiser, so they stay null until a caller fills them,
        /// and code reading them has to handle null.
        /// </summary>
        public EpgProgramEntity nowProgram
        {
            get; set;
        }

        public EpgProgramEntity nextProgram
        {
            get; set;
        }

        public EpgProgramEntity laterProgram
        {
            get; set;
        }
        #endregion
    }
}

/*
 * Per-item user controls within a playlist. Each holds a target type and id, a display title and
 * poster, and lock, hidden, pinned and downloaded flags that all start false. targetType is free
 * text, so this class does not restrict which kinds of target it applies to.
 */
namespace RendaTia
{
    public class UserMediaControlEntity
    {
        #region السمات

        public long playlistId
        {
            get; set;
        }

        public string targetType
        {
            get; set;
        } = "";

        public string targetId
        {
            get; set;
        } = "";

        public string displayTitle
        {
            get; set;
        } = "";

        public string posterUrl
        {
            get; set;
        } = "";

        public bool isLocked
        {
            get; set;
        }

        public bool isHidden
        {
            get; set;
        }

        public bool isPinned
        {
            get; set;
        }

        public bool isDownloaded
        {
            get; set;
        }
        #endregion
    }
}

/*
 * One programme-guide entry: title, description and icon for the channel given by channelEpgId
 * within the playlist playlistId, spanning startEpochSec to endEpochSec. Strings default to empty
 * and numbers to 0. LiveChannelEntity holds three of these as its now, next and later slots.
 */
namespace RendaTia
{
    public class EpgProgramEntity
    {
        #region السمات

        public long id
        {
            get; set;
        }

        public long playlistId
        {
            get; set;
        }

        public string channelEpgId
        {
            get; set;
        } = "";

        public long startEpochSec
        {
            get; set;
        }

        public long endEpochSec
        {
            get; set;
        }

        public string title
        {
            get; set;
        } = "";

        public string description
        {
            get; set;
        } = "";

        public string iconUrl
        {
            get; set;
        } = "";
        #endregion
    }
}

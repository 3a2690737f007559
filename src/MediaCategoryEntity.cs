/*
 * One category of a playlist, with a kind that defaults to "LIVE" and an optional prefix, plus
 * sort order, hidden, adult, lock and pin flags and an item count.
 */
namespace RendaTia
{
    public class MediaCategoryEntity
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

        public string categoryId
        {
            get; set;
        } = "";

        public string name
        {
            get; set;
        } = "";

        /// <summary>
        /// OpenedCatalogDb.AllowedCategoryIds compares kind ignoring case and matches both prefix
        /// and name against the allowed prefixes, so these strings decide which categories pass
        /// that filter.
        /// </summary>
        public string kind
        {
            get; set;
        } = "LIVE";

        public string prefix
        {
            get; set;
        } = "";

        public int sortOrder
        {
            get; set;
        }

        public bool isHidden
        {
            get; set;
        }

        public bool isAdult
        {
            get; set;
        }

        public bool isLocked
        {
            get; set;
        }

        public bool isPinned
        {
            get; set;
        }

        public int itemCount
        {
            get; set;
        }
        #endregion
    }
}

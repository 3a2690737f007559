/*
 * Player and app preferences with their starting values. They cover engine and buffer modes,
 * frame-rate and passthrough switches, sound mode, aspect ratio, stream format, subtitle
 * appearance, default languages, app language, theme, a parental PIN and a sync key. Mode-like
 * settings are plain strings, so nothing here limits them to known values.
 */
namespace RendaTia
{
    public class PlayerSettings
    {
        #region السمات

        public bool tunneledPlayback
        {
            get; set;
        }

        /// <summary>
        /// Starts at 0, and no range is enforced here.
        /// </summary>
        public int audioBoostPercent
        {
            get; set;
        }

        public bool setupWizardCompleted
        {
            get; set;
        }

        public string engineMode
        {
            get; set;
        } = "AUTO_HYBRID";

        public string bufferProfile
        {
            get; set;
        } = "INSTANT_ZAP";

        public bool autoFrameRate
        {
            get; set;
        } = true;

        public bool audioPassthrough
        {
            get; set;
        } = true;

        public string audioSoundMode
        {
            get; set;
        } = "DOLBY_SURROUND";

        public string aspectRatio
        {
            get; set;
        } = "FIT";

        public string defaultStreamFormat
        {
            get; set;
        } = "ts";

        /// <summary>
        /// Starts as "0000", while the field of the same name in CloudSyncData starts empty.
        /// </summary>
        public string parentalPin
        {
            get; set;
        } = "0000";

        public string syncKey
        {
            get; set;
        } = "";

        public bool autoCheckUpdates
        {
            get; set;
        } = true;

        public bool subtitleBackgroundEnabled
        {
            get; set;
        } = true;

        public int subtitleFontSizeSp
        {
            get; set;
        } = 22;

        public string defaultSubtitleLanguage
        {
            get; set;
        } = "auto";

        public string defaultAudioLanguage
        {
            get; set;
        } = "auto";

        public string appLanguage
        {
            get; set;
        } = "auto";

        public string accentTheme
        {
            get; set;
        } = "ARCTIC_ICE";

        /// <summary>
        /// A single string, empty by default, rather than a list of sections.
        /// </summary>
        public string hiddenHomeSections
        {
            get; set;
        } = "";
        #endregion
    }
}

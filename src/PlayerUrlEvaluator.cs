using System;

namespace RendaTia
{
    /// <summary>
    /// Builds the provider's playback URLs; credentials are percent-escaped so they stay inside
    /// one path segment.
    /// </summary>
    public static class PlayerUrlEvaluator
    {
        public static string EpisodeStreamUrl(PlaylistEntity pl, string episodeId, string ext)
        {
            return $"{(pl.serverUrl ?? "").TrimEnd('/')}/series/{Uri.EscapeDataString(pl.username ?? "")}/{Uri.EscapeDataString(pl.password ?? "")}/{episodeId}.{ext}";
        }
    }
}

/*
 * Describes the Windows playback engine available on this machine. FindFfmpegPath probes a fixed
 * list of install locations and then the PATH for ffmpeg.exe. DetectCapabilities combines that
 * result and the VLC lookup into a new instance, while the Direct3D11 and Media Foundation flags
 * are set to true without any check.
 */
using System;
using System.IO;

namespace RendaTia
{
    public class WindowsEngineCapabilities
    {
        public bool d3d11WebViewHardware { get; set; } = true;

        public bool wmfNativeAvailable { get; set; } = true;

        public bool ffmpegRemuxAvailable { get; set; }

        public bool vlcInstalled { get; set; }

        public string primaryLabel { get; set; } = "Windows Direct3D11 + Media Foundation";

        /// <summary>
        /// Returns the first candidate that exists, so a copy beside the executable wins over
        /// system installs. It returns an empty string, not null, when nothing is found, and
        /// callers test it with IsNullOrEmpty.
        /// </summary>
        public static string FindFfmpegPath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] paths = {
                Path.Combine(baseDir, "ffmpeg.exe"),
                Path.Combine(localApp, @"Microsoft\WinGet\Links\ffmpeg.exe"),
                @"C:\ffmpeg\bin\ffmpeg.exe",
                @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
                @"C:\ProgramData\chocolatey\bin\ffmpeg.exe"
            };
            foreach (var p in paths) if (File.Exists(p)) return p;
            
            // Check system PATH
            try {
                foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    var candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            } catch {}
            return "";
        }

        /// <summary>
        /// Each call probes the file system again, so nothing is cached.
        /// </summary>
        public static WindowsEngineCapabilities DetectCapabilities()
        {
            return new WindowsEngineCapabilities
            {
                d3d11WebViewHardware = true,
                wmfNativeAvailable = true,
                ffmpegRemuxAvailable = !string.IsNullOrEmpty(FindFfmpegPath()),
                vlcInstalled = !string.IsNullOrEmpty(LocalApiAndProxyServer.FindVlcPath()),
                primaryLabel = "Windows 10/11 Direct3D11 + Media Foundation"
            };
        }
    }
}

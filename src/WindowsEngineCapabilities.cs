namespace RendaTia
{
    public class WindowsEngineCapabilities
    {
        public bool d3d11WebViewHardware { get; set; } = true;

        public bool wmfNativeAvailable { get; set; } = true;

        public bool ffmpegRemuxAvailable { get; set; }

        public bool vlcInstalled { get; set; }

        public string primaryLabel { get; set; } = "Windows Direct3D11 + Media Foundation";
    }
}

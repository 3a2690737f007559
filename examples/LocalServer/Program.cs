using System;
using System.Threading;

namespace RendaTia.LocalServer
{
    /// <summary>
    /// Stand-in for the WPF window where WPF cannot run: creates and starts the same classes in
    /// the same order, and writes each request meant for the window to the console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var core = new CloudAndIptvManager();
            var server = new LocalApiAndProxyServer(core);
            server.NativePlayerRequested += (op, url, title, subtitle, isLive, startMs) =>
                Console.WriteLine($"native-player op={op} url={url} title={title} subtitle={subtitle} isLive={isLive} startMs={startMs}");
            server.FullscreenRequested += on => Console.WriteLine("fullscreen " + on);
            server.ThemeChanged += accent => Console.WriteLine("theme " + accent);
            server.Start();
            core.InitializeAsync().Wait();
            Console.WriteLine(server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

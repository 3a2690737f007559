/*
 * Builds the desktop window around the local server. It starts the server and the core's
 * initialisation, loads the server's page in a WebView2, and stacks the native player's layer over
 * that page in one Grid. Requests the server raises (play or stop natively, change fullscreen,
 * switch accent) run on the window's thread through Dispatcher.Invoke. The player's own events
 * either toggle fullscreen or post a message back to the page. Closing the window stops playback
 * and disposes the server.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace RendaTia
{
    /// <summary>
    /// Creates the core, the local server and the page host, and joins the server's and the native
    /// player's requests to the window.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Names are matched ignoring case. The single entry, ARCTIC_ICE, is also the fallback, so
        /// every accent resolves to this colour.
        /// </summary>
        private static readonly Dictionary<string, Color> AccentColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["ARCTIC_ICE"] = Color.FromRgb(0x67, 0xE8, 0xF9)
        };

        private readonly CloudAndIptvManager _core;
        private readonly LocalApiAndProxyServer _server;
        private readonly WebView2 _web;
        private readonly WinNativeMediaEngine _engine;

        public MainWindow()
        {
            Title = "RendaTia";
            Width = 1280;
            Height = 760;

            _core = new CloudAndIptvManager();
            _server = new LocalApiAndProxyServer(_core);
            // The server is started before the WebView is pointed at its BaseUrl below.
            _server.Start();
            // Initialisation is not awaited, so the window keeps building while it runs.
            _ = _core.InitializeAsync();

            _web = new WebView2 { Source = new Uri(_server.BaseUrl + "/") };
            _engine = new WinNativeMediaEngine();
            var layers = new Grid();
            layers.Children.Add(_web);
            // Added after the WebView, the player layer sits above it in the Grid.
            layers.Children.Add(_engine.RootLayer);
            Content = layers;
            ApplyAccent(_core.State.settings.accentTheme);

            // Dispatcher.Invoke runs the handler on the window's thread and blocks the caller
            // until it is done. Op "stop" stops quietly; any other op starts playback with the
            // given arguments.
            _server.NativePlayerRequested += (op, url, title, subtitle, isLive, startMs) => Dispatcher.Invoke(() =>
            {
                if (op == "stop") _engine.StopSilent();
                else _engine.Play(url, title, subtitle, isLive, startMs);
            });
            _server.FullscreenRequested += on => Dispatcher.Invoke(() => SetFullscreen(on));
            // A borderless window counts as fullscreen, so the toggle leaves fullscreen; any other
            // style enters it.
            _engine.ToggleFullscreenRequested += () => SetFullscreen(WindowStyle != WindowStyle.None);
            // CoreWebView2 is null until the WebView has initialised, so a message raised before
            // that is dropped.
            _engine.ClosedByUser += () => _web.CoreWebView2?.PostWebMessageAsString("native-closed");
            _engine.SwitchToTurboRequested += () => _web.CoreWebView2?.PostWebMessageAsString("turbo");
            _server.ThemeChanged += accent => Dispatcher.Invoke(() => ApplyAccent(accent));
            // Playback is stopped first, then the server is disposed.
            Closed += (_, _) => { _engine.StopSilent(); _server.Dispose(); };
        }

        /// <summary>
        /// Fullscreen is a borderless maximised window. Leaving it restores the single border and
        /// normal size, and Topmost is cleared either way.
        /// </summary>
        private void SetFullscreen(bool on)
        {
            WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = on ? WindowState.Maximized : WindowState.Normal;
            Topmost = false;
        }

        /// <summary>A dark tint of the accent; an unknown name keeps the default cyan.</summary>
        private void ApplyAccent(string accent)
        {
            // A null accent is looked up as an empty name, so it takes the fallback.
            var c = AccentColors.TryGetValue(accent ?? "", out var known) ? known : AccentColors["ARCTIC_ICE"];
            // Each channel is divided by 8. The default 0x67, 0xE8, 0xF9 (103, 232, 249) gives 12,
            // 29, 31, a near-black cyan.
            Background = new SolidColorBrush(Color.FromRgb((byte)(c.R / 8), (byte)(c.G / 8), (byte)(c.B / 8)));
        }
    }
}

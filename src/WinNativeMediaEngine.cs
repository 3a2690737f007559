/*
 * Builds a self-contained WPF video player overlay around a MediaElement, with a top bar (back
 * button, title, resolution badge, fullscreen button) and a bottom bar (seek slider, time labels,
 * play/pause, ±10 s seek, aspect and turbo buttons). Play shows the overlay, loads an absolute URL
 * and starts a 500 ms timer that copies the playback position into the slider and labels.
 * StopSilent tears playback down and hides the overlay; StopAndNotify does the same and then
 * raises ClosedByUser, but only while IsActive. Mouse movement, clicks and most controls call
 * PokeOsd, which shows both bars and restarts a 4.2 s timer that hides them again. Play also
 * focuses the root so its key handler receives Escape, Backspace, Space and the arrow keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RendaTia
{
    public class WinNativeMediaEngine
    {
        /// <summary>
        /// All layers share one grid cell, and later children draw on top, so the order media,
        /// buffering pill, top bar, bottom bar keeps the controls above the video.
        /// </summary>
        private readonly Grid _root;
        private readonly MediaElement _media;
        private readonly Border _topOsd;
        private readonly Border _bottomOsd;
        private readonly TextBlock _titleLbl;
        private readonly TextBlock _subLbl;
        private readonly TextBlock _resBadgeLbl;
        private readonly TextBlock _timePosLbl;
        private readonly TextBlock _timeRemLbl;
        private readonly Slider _seekSlider;
        private readonly TextBlock _playBtnIcon;
        private readonly TextBlock _aspectLbl;
        private readonly Border _bufferingPill;
        private readonly DispatcherTimer _tickTimer;
        private readonly DispatcherTimer _osdHideTimer;
        /// <summary>
        /// Set while the left button is held on the slider, so UpdateTimeline stops overwriting the
        /// thumb the user is dragging.
        /// </summary>
        private bool _isDraggingSeek;
        /// <summary>
        /// Local play state; TogglePlayPause flips it together with the button icon, and Play
        /// resets it to playing.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Live streams skip the start offset and relative seeks, and get a disabled slider and
        /// fixed LIVE labels instead of a timeline.
        /// </summary>
        private bool _isLive;
        /// <summary>
        /// Index 0 matches the startup Stretch.Uniform and the "Aspect: FIT" label; CycleAspect
        /// advances _aspectIdx modulo the length, so the first click selects FILL.
        /// </summary>
        private readonly string[] _aspects = { "FIT", "FILL", "ZOOM", "16:9", "4:3" };
        private int _aspectIdx;

        public Grid RootLayer => _root;
        public bool IsActive { get; private set; }
        /// <summary>
        /// Raised by StopAndNotify, which also runs on media end, media failure and a failed Play,
        /// not only on user actions.
        /// </summary>
        public event Action ClosedByUser;
        /// <summary>
        /// Raised after StopSilent has already stopped and hidden the player, and ClosedByUser is
        /// not raised on this path.
        /// </summary>
        public event Action SwitchToTurboRequested;
        public event Action ToggleFullscreenRequested;

        public WinNativeMediaEngine()
        {
            var bgBlack = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            // Alpha 226 of 255 keeps the chips, pill and bottom bar slightly see-through over the
            // video.
            var bgDark = new SolidColorBrush(Color.FromArgb(226, 10, 20, 27));
            var borderCyan = new SolidColorBrush(Color.FromArgb(72, 103, 232, 249));
            var textCyan = new SolidColorBrush(Color.FromRgb(103, 232, 249));
            var textWhite = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            var textMuted = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            var textNavy = new SolidColorBrush(Color.FromRgb(4, 20, 25));

            _root = new Grid { Background = bgBlack, Visibility = Visibility.Collapsed, Focusable = true };
            // Manual LoadedBehavior makes the explicit Play, Pause and Stop calls drive playback;
            // ScrubbingEnabled lets frames update when Position changes while paused.
            _media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform, Volume = 1.0, ScrubbingEnabled = true };
            _root.Children.Add(_media);

            _bufferingPill = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = bgDark, BorderBrush = borderCyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(22, 13, 22, 13), Visibility = Visibility.Collapsed };
            // Shown by Play and BufferingStarted, hidden again by MediaOpened and BufferingEnded.
            _bufferingPill.Child = new TextBlock { Text = "Windows Media Foundation Locking Hardware Signal…", Foreground = textWhite, FontSize = 14, FontWeight = FontWeights.SemiBold };
            _root.Children.Add(_bufferingPill);

            // TOP OSD
            _topOsd = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Background = new LinearGradientBrush(Color.FromArgb(235, 8, 15, 22), Color.FromArgb(0, 8, 15, 22), 90),
                Padding = new Thickness(24, 18, 24, 28)
            };
            // The DockPanel's last child fills the remaining space, so the title stack is added
            // after the docked back button and right panel; adding it earlier would leave it
            // docked at its default side instead of filling the middle.
            var topDock = new DockPanel();
            
            var backBtn = CreateCircleBtn("←", bgDark, borderCyan, textWhite, () => StopAndNotify());
            backBtn.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(backBtn, Dock.Left);
            topDock.Children.Add(backBtn);

            var rightInfo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(rightInfo, Dock.Right);
            
            // Placeholder text until MediaOpened replaces it with a tier chosen from the video
            // height.
            _resBadgeLbl = new TextBlock { Text = "WMF EVR", Foreground = textCyan, FontSize = 11.5, FontWeight = FontWeights.ExtraBold };
            rightInfo.Children.Add(WrapChip(_resBadgeLbl, bgDark, borderCyan));
            var hwBadge = WrapChip(new TextBlock { Text = "Windows Media Foundation", Foreground = textWhite, FontSize = 11.5, FontWeight = FontWeights.Bold }, bgDark, borderCyan);
            hwBadge.Margin = new Thickness(8, 0, 8, 0);
            rightInfo.Children.Add(hwBadge);
            
            var fsBtn = CreateCircleBtn("⛶", bgDark, borderCyan, textWhite, () => ToggleFullscreenRequested?.Invoke());
            rightInfo.Children.Add(fsBtn);
            topDock.Children.Add(rightInfo);

            var centerTitleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _titleLbl = new TextBlock { Text = "Stream", Foreground = textWhite, FontSize = 18, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
            _subLbl = new TextBlock { Text = "Windows Native Hardware Pipeline", Foreground = textMuted, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            centerTitleStack.Children.Add(_titleLbl);
            centerTitleStack.Children.Add(_subLbl);
            topDock.Children.Add(centerTitleStack);

            _topOsd.Child = topDock;
            _root.Children.Add(_topOsd);

            // BOTTOM OSD
            _bottomOsd = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(24, 0, 24, 18),
                Background = bgDark,
                BorderBrush = borderCyan,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(20, 14, 20, 14)
            };

            var bottomStack = new StackPanel();
            
            var progressGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            _timePosLbl = new TextBlock { Text = "00:00", Foreground = textWhite, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // The 0–1000 range is thousandths of the duration, not seconds; the release handler
            // and UpdateTimeline both convert through this scale.
            _seekSlider = new Slider { Minimum = 0, Maximum = 1000, Value = 0, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            // A tunnelling Preview handler fires before the slider handles the press, so the flag
            // is set for presses on both the track and the thumb.
            _seekSlider.PreviewMouseLeftButtonDown += (_, _) => { _isDraggingSeek = true; };
            _seekSlider.PreviewMouseLeftButtonUp += (_, _) => {
                // The seek is applied only on release: a value of 250 on 3600 s media gives 900 s.
                // With an unknown duration or one of 1 s or less the position is left alone, but
                // the drag flag is still cleared.
                if (_media.NaturalDuration.HasTimeSpan && _media.NaturalDuration.TimeSpan.TotalSeconds > 1)
                {
                    var targetSec = (_seekSlider.Value / 1000.0) * _media.NaturalDuration.TimeSpan.TotalSeconds;
                    _media.Position = TimeSpan.FromSeconds(targetSec);
                }
                _isDraggingSeek = false;
                PokeOsd();
            };
            _timeRemLbl = new TextBlock { Text = "-00:00", Foreground = textMuted, FontSize = 12, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

            Grid.SetColumn(_timePosLbl, 0);
            Grid.SetColumn(_seekSlider, 1);
            Grid.SetColumn(_timeRemLbl, 2);
            progressGrid.Children.Add(_timePosLbl);
            progressGrid.Children.Add(_seekSlider);
            progressGrid.Children.Add(_timeRemLbl);
            bottomStack.Children.Add(progressGrid);

            var controlsDock = new DockPanel();
            
            var leftControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Same ±10 s step as the Left and Right arrow keys.
            var seekBack = CreateCircleBtn("⟲", bgDark, borderCyan, textWhite, () => SeekRelative(-10));
            seekBack.Margin = new Thickness(0, 0, 10, 0);
            leftControls.Children.Add(seekBack);

            _playBtnIcon = new TextBlock { Text = "❚❚", Foreground = textNavy, FontSize = 15, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var playBtn = new Border
            {
                Width = 64, Height = 42, CornerRadius = new CornerRadius(21),
                Background = new LinearGradientBrush(Color.FromRgb(103, 232, 249), Color.FromRgb(6, 182, 212), 0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 10, 0),
                Child = _playBtnIcon
            };
            playBtn.MouseLeftButtonUp += (_, _) => TogglePlayPause();
            // Marking the press handled keeps it from bubbling to the root, where a second quick
            // press would toggle fullscreen.
            playBtn.MouseLeftButtonDown += (_, e) => e.Handled = true;
            leftControls.Children.Add(playBtn);

            var seekFwd = CreateCircleBtn("⟳", bgDark, borderCyan, textWhite, () => SeekRelative(10));
            leftControls.Children.Add(seekFwd);
            DockPanel.SetDock(leftControls, Dock.Left);
            controlsDock.Children.Add(leftControls);

            var rightControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            
            _aspectLbl = new TextBlock { Text = "Aspect: FIT", Foreground = textWhite, FontSize = 12, FontWeight = FontWeights.Bold };
            var aspectBtn = WrapPillBtn(_aspectLbl, bgDark, borderCyan, CycleAspect);
            aspectBtn.Margin = new Thickness(0, 0, 8, 0);
            rightControls.Children.Add(aspectBtn);

            // Stops playback without ClosedByUser before asking the host to switch engines.
            var turboBtn = WrapPillBtn(new TextBlock { Text = "⚡ Switch to Direct3D11 Turbo", Foreground = textCyan, FontSize = 12, FontWeight = FontWeights.ExtraBold }, 
                bgDark, borderCyan, () => { StopSilent(); SwitchToTurboRequested?.Invoke(); });
            rightControls.Children.Add(turboBtn);
            controlsDock.Children.Add(rightControls);

            bottomStack.Children.Add(controlsDock);
            _bottomOsd.Child = bottomStack;
            _root.Children.Add(_bottomOsd);

            // EVENT HANDLERS
            _media.MediaOpened += (_, _) => {
                _bufferingPill.Visibility = Visibility.Collapsed;
                var videoHeight = _media.NaturalVideoHeight;
                // Height tiers: 1440 gives "1080p FHD", 720 gives "720p HD", and anything below
                // 720, including a height of 0, gives "WMF HW".
                _resBadgeLbl.Text = videoHeight >= 2160 ? "4K UHD" : videoHeight >= 1080 ? "1080p FHD" : videoHeight >= 720 ? "720p HD" : "WMF HW";
                // The duration is only known once the media is open, so the slider's enabled state
                // is recomputed here.
                UpdateTimelineVisibility();
            };
            _media.BufferingStarted += (_, _) => { _bufferingPill.Visibility = Visibility.Visible; };
            _media.BufferingEnded += (_, _) => { _bufferingPill.Visibility = Visibility.Collapsed; };
            // Playback reaching the end closes the overlay and raises ClosedByUser.
            _media.MediaEnded += (_, _) => { StopAndNotify(); };
            // A stream that cannot be opened or decoded closes the player the same way.
            _media.MediaFailed += (_, _) => { StopAndNotify(); };

            _root.MouseMove += (_, _) => PokeOsd();
            // ClickCount 2 marks the second press of a double click; the first press only shows
            // the bars.
            _root.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) ToggleFullscreenRequested?.Invoke(); else PokeOsd(); };
            _root.KeyDown += (_, e) => {
                // Escape and Backspace both close the player and notify the host.
                if (e.Key == Key.Escape || e.Key == Key.Back) { StopAndNotify(); e.Handled = true; }
                else if (e.Key == Key.Space) { TogglePlayPause(); e.Handled = true; }
                else if (e.Key == Key.Left) { SeekRelative(-10); e.Handled = true; }
                else if (e.Key == Key.Right) { SeekRelative(10); e.Handled = true; }
            };

            // The timeline is polled on this tick; UpdateTimeline decides whether anything
            // changes.
            _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _tickTimer.Tick += (_, _) => UpdateTimeline();

            _osdHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.2) };
            // Stopping inside the tick makes the hide one-shot; PokeOsd starts it again.
            _osdHideTimer.Tick += (_, _) => { _osdHideTimer.Stop(); _topOsd.Visibility = Visibility.Collapsed; _bottomOsd.Visibility = Visibility.Collapsed; };
        }

        /// <summary>
        /// The slider is usable only for non-live media longer than 2 s; otherwise it is dimmed to
        /// 35 % and disabled. For live streams the labels get fixed text, which stays because
        /// UpdateTimeline returns early when _isLive is set.
        /// </summary>
        private void UpdateTimelineVisibility()
        {
            bool showSlider = !_isLive && _media.NaturalDuration.HasTimeSpan && _media.NaturalDuration.TimeSpan.TotalSeconds > 2;
            _seekSlider.IsEnabled = showSlider;
            _seekSlider.Opacity = showSlider ? 1.0 : 0.35;
            if (_isLive)
            {
                _timePosLbl.Text = "● LIVE";
                _timeRemLbl.Text = "WMF DirectX";
            }
        }

        /// <summary>
        /// A blank URL returns with no change, so any current stream keeps playing. The Uri
        /// constructor throws on relative or malformed strings; the catch then calls StopAndNotify,
        /// which raises ClosedByUser because IsActive is already true.
        /// </summary>
        public void Play(string streamUrl, string title, string subtitle, bool isLive, long startMs)
        {
            if (string.IsNullOrWhiteSpace(streamUrl)) return;
            _isLive = isLive;
            _isPaused = false;
            _playBtnIcon.Text = "❚❚";
            _titleLbl.Text = string.IsNullOrWhiteSpace(title) ? "Stream" : title;
            _subLbl.Text = string.IsNullOrWhiteSpace(subtitle) ? "Windows Media Foundation Hardware Engine" : subtitle;
            _bufferingPill.Visibility = Visibility.Visible;

            // IsActive is set before the try block so StopAndNotify in the catch is not skipped by
            // its IsActive guard.
            IsActive = true;
            _root.Visibility = Visibility.Visible;
            _root.Focus();
            PokeOsd();

            try
            {
                // Stop comes before the new Source is assigned, so the previous stream is ended
                // first.
                _media.Stop();
                _media.Source = new Uri(streamUrl, UriKind.Absolute);
                _media.Play();
                // The resume offset applies only to non-live media above 2000 ms; for example 1500
                // ms starts from the beginning.
                if (!isLive && startMs > 2000)
                {
                    _media.Position = TimeSpan.FromMilliseconds(startMs);
                }
                _tickTimer.Start();
            }
            catch { StopAndNotify(); }
        }

        /// <summary>
        /// Timers stop first so no further timeline update or OSD hide fires. Media exceptions are
        /// swallowed so the overlay still hides and IsActive still clears, and calling this while
        /// inactive is harmless.
        /// </summary>
        public void StopSilent()
        {
            _tickTimer.Stop();
            _osdHideTimer.Stop();
            try { _media.Stop(); _media.Close(); _media.Source = null; } catch {}
            IsActive = false;
            _root.Visibility = Visibility.Collapsed;
        }

        public void StopAndNotify()
        {
            // The guard makes repeated calls no-ops, so ClosedByUser is raised at most once per
            // Play.
            if (!IsActive) return;
            StopSilent();
            ClosedByUser?.Invoke();
        }

        private void TogglePlayPause()
        {
            // Space and the play button are ignored once the player is closed.
            if (!IsActive) return;
            if (_isPaused)
            {
                _media.Play();
                _isPaused = false;
                _playBtnIcon.Text = "❚❚";
            }
            else
            {
                _media.Pause();
                _isPaused = true;
                _playBtnIcon.Text = "▶";
            }
            PokeOsd();
        }

        /// <summary>
        /// The target is clamped to the media: at 5 s a -10 step goes to 0, and at 3595 s of 3600 s
        /// a +10 step goes to 3600.
        /// </summary>
        private void SeekRelative(double deltaSec)
        {
            if (!IsActive || _isLive || !_media.NaturalDuration.HasTimeSpan) return;
            var dur = _media.NaturalDuration.TimeSpan.TotalSeconds;
            var target = Math.Max(0.0, Math.Min(dur, _media.Position.TotalSeconds + deltaSec));
            _media.Position = TimeSpan.FromSeconds(target);
            PokeOsd();
        }

        private void CycleAspect()
        {
            _aspectIdx = (_aspectIdx + 1) % _aspects.Length;
            var mode = _aspects[_aspectIdx];
            _aspectLbl.Text = "Aspect: " + mode;

            // The transform is reset before every mode so the 4:3 narrowing does not carry over
            // into the next mode.
            _media.LayoutTransform = Transform.Identity;
            // FILL and 16:9 both stretch the video to the element's full size without keeping its
            // aspect ratio.
            if (mode == "FILL" || mode == "16:9")
            {
                _media.Stretch = Stretch.Fill;
            }
            else if (mode == "ZOOM")
            {
                _media.Stretch = Stretch.UniformToFill;
            }
            else if (mode == "4:3")
            {
                _media.Stretch = Stretch.Uniform;
                // Scaling X by 0.75 narrows the laid-out width to three quarters while keeping the
                // height.
                _media.LayoutTransform = new ScaleTransform(0.75, 1.0);
            }
            else
            {
                _media.Stretch = Stretch.Uniform;
            }
            PokeOsd();
        }

        private void UpdateTimeline()
        {
            // Nothing is updated while dragging, for live streams or before the duration is known.
            if (!IsActive || _isLive || _isDraggingSeek || !_media.NaturalDuration.HasTimeSpan) return;
            double total = _media.NaturalDuration.TimeSpan.TotalSeconds;
            if (total <= 1) return;
            double cur = _media.Position.TotalSeconds;
            // For example 900 s of 3600 s gives 250; the clamp keeps the value in range if
            // Position briefly passes the duration.
            _seekSlider.Value = Math.Max(0, Math.Min(1000, (cur / total) * 1000.0));
            _timePosLbl.Text = FormatSec(cur);
            // Continuing the example, the labels read "15:00" and "-45:00".
            _timeRemLbl.Text = "-" + FormatSec(Math.Max(0, total - cur));
        }

        private void PokeOsd()
        {
            _topOsd.Visibility = Visibility.Visible;
            _bottomOsd.Visibility = Visibility.Visible;
            // Stop then Start restarts the countdown, so the bars hide 4.2 s after the last
            // interaction.
            _osdHideTimer.Stop();
            _osdHideTimer.Start();
        }

        private static string FormatSec(double sec)
        {
            // Fractions are truncated and negatives become 0: 3725.9 gives "1:02:05", 65 gives
            // "01:05". Hours appear only when nonzero and are not zero-padded.
            int s = Math.Max(0, (int)sec);
            int h = s / 3600;
            int m = (s % 3600) / 60;
            int ss = s % 60;
            return h > 0 ? $"{h}:{m:D2}:{ss:D2}" : $"{m:D2}:{ss:D2}";
        }

        private static Border CreateCircleBtn(string txt, Brush bg, Brush border, Brush fg, Action onClick)
        {
            var b = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(21), Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            b.Child = new TextBlock { Text = txt, Foreground = fg, FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            b.MouseLeftButtonUp += (_, _) => onClick?.Invoke();
            // Presses end at the button, so a quick second click never reaches the root's
            // double-click fullscreen toggle.
            b.MouseLeftButtonDown += (_, e) => e.Handled = true;
            return b;
        }

        private static Border WrapChip(UIElement child, Brush bg, Brush border)
        {
            // A corner radius of 999 rounds the ends fully at any height; chips have no click
            // handling.
            return new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999), Padding = new Thickness(11, 5, 11, 5), Child = child };
        }

        private static Border WrapPillBtn(UIElement child, Brush bg, Brush border, Action onClick)
        {
            var b = new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999), Padding = new Thickness(14, 8, 14, 8), Cursor = Cursors.Hand, Child = child };
            b.MouseLeftButtonUp += (_, _) => onClick?.Invoke();
            // Same handled-press rule as the circle buttons, so clicking a pill never triggers the
            // root's double-click fullscreen.
            b.MouseLeftButtonDown += (_, e) => e.Handled = true;
            return b;
        }
    }
}

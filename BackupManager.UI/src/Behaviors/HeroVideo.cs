/*
 * Plays a muted, looping video behind a Border, keyed by the attached Source. Setting Source hooks
 * the border's Loaded and Unloaded events. Loading shows the poster, subscribes to Motion.Current
 * changes and tries to start playback. Each border keeps at most one Playback in a private
 * attached property, and that Playback owns the MediaPlayer and follows its window's state.
 * Stopping closes the player and puts the poster back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupManager.UI.Services;

namespace BackupManager.UI.Behaviors;

/// <summary>
/// Attached behavior that plays a muted, looping video as the background of a Border.
/// A poster image (or the accent glass brush) is shown while motion is not allowed,
/// the video file is missing, or playback fails. Playback pauses while the window
/// is hidden or minimized.
/// </summary>
public static class HeroVideo
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(string), typeof(HeroVideo),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty PosterProperty =
        DependencyProperty.RegisterAttached("Poster", typeof(ImageSource), typeof(HeroVideo),
            new PropertyMetadata(null));

    private static readonly DependencyProperty PlaybackProperty =
        DependencyProperty.RegisterAttached("Playback", typeof(Playback), typeof(HeroVideo),
            new PropertyMetadata(null));

    private static readonly DependencyProperty MotionHandlerProperty =
        DependencyProperty.RegisterAttached("MotionHandler", typeof(PropertyChangedEventHandler), typeof(HeroVideo),
            new PropertyMetadata(null));

    public static void SetSource(DependencyObject element, string value) => element.SetValue(SourceProperty, value);

    public static string GetSource(DependencyObject element) => (string)element.GetValue(SourceProperty);

    public static void SetPoster(DependencyObject element, ImageSource value) => element.SetValue(PosterProperty, value);

    public static ImageSource GetPoster(DependencyObject element) => (ImageSource)element.GetValue(PosterProperty);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border) return;

        // Removing before adding leaves exactly one subscription of each static handler, even when
        // Source changes several times on the same Border.
        border.Loaded -= OnLoaded;
        border.Unloaded -= OnUnloaded;
        border.Loaded += OnLoaded;
        border.Unloaded += OnUnloaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var border = (Border)sender;
        // The poster goes up first, so the border has a background before the video opens or when
        // playback never starts.
        ShowPoster(border);
        // Loaded can fire again after Unloaded, so any earlier handler is dropped to avoid
        // stacking subscriptions on Motion.Current.
        Unsubscribe(border);

        // The lambda captures this border and is stored on it, so Unsubscribe can later remove the
        // very same delegate instance.
        PropertyChangedEventHandler handler = (_, args) =>
        {
            if (args.PropertyName != "Allowed") return;
            if (Motion.Current.Allowed) StartPlayback(border);
            else StopPlayback(border);
        };
        border.SetValue(MotionHandlerProperty, handler);
        Motion.Current.PropertyChanged += handler;

        StartPlayback(border);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var border = (Border)sender;
        // Unhooking first means the Motion.Current event no longer reaches this border once it has
        // left the tree.
        Unsubscribe(border);
        StopPlayback(border);
    }

    private static void Unsubscribe(Border border)
    {
        if (border.GetValue(MotionHandlerProperty) is PropertyChangedEventHandler handler)
        {
            Motion.Current.PropertyChanged -= handler;
            border.ClearValue(MotionHandlerProperty);
        }
    }

    private static void StartPlayback(Border border)
    {
        // An attached Playback means one is already running, and this guard stops a second
        // MediaPlayer when motion flips back to allowed.
        if (!Motion.Current.Allowed || border.GetValue(PlaybackProperty) is not null) return;

        string source = GetSource(border);
        if (string.IsNullOrEmpty(source)) return;

        // A relative Source resolves under the application base directory, for example
        // "Assets/hero.mp4". A missing file returns quietly and leaves the poster showing.
        string path = Path.Combine(AppContext.BaseDirectory, source);
        if (!File.Exists(path)) return;

        var playback = new Playback(border, path);
        border.SetValue(PlaybackProperty, playback);
        playback.Start();
    }

    private static void StopPlayback(Border border)
    {
        if (border.GetValue(PlaybackProperty) is Playback playback)
        {
            playback.Stop();
            // Clearing the value lets a later StartPlayback create a fresh Playback.
            border.ClearValue(PlaybackProperty);
        }
    }

    private static void ShowPoster(Border border)
    {
        ImageSource poster = GetPoster(border);
        // Without a poster the AccentGlassBrush resource is used, and FindResource throws if that
        // key cannot be found.
        border.Background = poster is not null
            ? new ImageBrush(poster) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right }
            : (Brush)border.FindResource("AccentGlassBrush");
    }

    private sealed class Playback
    {
        private readonly Border _border;
        private Window _window;
        private readonly MediaPlayer _player = new MediaPlayer();

        public Playback(Border border, string path)
        {
            _border = border;
            _player.IsMuted = true;
            // Looping is done by rewinding to zero and playing again when the media ends.
            _player.MediaEnded += (_, _) =>
            {
                _player.Position = TimeSpan.Zero;
                _player.Play();
            };
            // A failed load tears down the player and brings the poster back.
            _player.MediaFailed += (_, _) => Stop();
            _player.MediaOpened += (_, _) =>
            {
                var drawing = new VideoDrawing
                {
                    Player = _player,
                    Rect = new Rect(0, 0, Math.Max(1, _player.NaturalVideoWidth), Math.Max(1, _player.NaturalVideoHeight)),
                };
                // The background switches to video only once the media has opened, so the poster
                // stays visible until then.
                _border.Background = new DrawingBrush(drawing)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Right,
                };
            };
            // Open is asynchronous, and the handlers above are attached first so MediaOpened is
            // not missed.
            _player.Open(new Uri(path, UriKind.Absolute));
        }

        public void Start()
        {
            // With no hosting window, _window stays null and Resume pauses, so nothing plays.
            _window = Window.GetWindow(_border);
            if (_window is not null)
            {
                _window.StateChanged += OnWindowChanged;
                _window.IsVisibleChanged += OnWindowVisibleChanged;
            }
            Resume();
        }

        public void Stop()
        {
            if (_window is not null)
            {
                _window.StateChanged -= OnWindowChanged;
                _window.IsVisibleChanged -= OnWindowVisibleChanged;
                // Nulling the window makes a repeated Stop skip the unhooking and makes Resume
                // pause.
                _window = null;
            }
            _player.Stop();
            _player.Close();
            ShowPoster(_border);
        }

        /// <summary>
        /// Both window events re-read the current window state in Resume instead of using the event
        /// arguments.
        /// </summary>
        private void OnWindowChanged(object sender, EventArgs e) => Resume();

        private void OnWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Resume();

        private void Resume()
        {
            var window = _window;
            // Playback runs only while the window is visible and not minimized; otherwise the
            // player is paused.
            if (window is not null && window.IsVisible && window.WindowState != WindowState.Minimized)
            {
                _player.Play();
                return;
            }
            _player.Pause();
        }
    }
}

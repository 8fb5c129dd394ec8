/*
 * Shared static helpers for the WPF windows: a visual-tree ancestor lookup, two loops over the
 * application's open windows that refresh or recolor the Settings and CustomisedMessage ones, and
 * a looping siren player. The siren keeps its background task and cancellation source in static
 * fields, so SirenPlay and SirenStop pair up across all callers: play starts a loop only when none
 * is live, and stop cancels it and clears the source so the next play starts a new one.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Media;

namespace Jemergency
{
    public class Helper
    {
        /// <summary>
        /// Walks up the visual tree from obj to the first ancestor of type T; null if there is none.
        /// </summary>
        public static T? GetParentObj<T>(DependencyObject obj) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(obj);
            // The search starts at obj's parent, so obj itself is never returned even when it is
            // already a T.
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        public static void RefreshSettings()
        {
            // Application.Current.Windows has to be read on the UI thread, which is why callers in
            // GlobalInfo wrap these helpers in Dispatcher.Invoke.
            foreach (Window window in Application.Current.Windows)
            {
                if (window is Settings settings)
                {
                    settings.RefreshNotification();
                }
            }
        }

        public static void SetWindowsColor(Color color)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window is Settings settings)
                {
                    // Each window gets its own new brush of the same color.
                    settings.root.Background = new SolidColorBrush(color);
                }
                if (window is CustomisedMessage cmessage)
                {
                    cmessage.root.Background = new SolidColorBrush(color);
                }
            }
        }

        private static Task _playbackTask = null;
        private static CancellationTokenSource _cancellationTokenSource = null;
        private static readonly string RelativePath = @"Resources\Siren.wav";
        /// <summary>
        /// Resolves the wav next to the executing assembly; if that directory is null, the relative
        /// path is used as it stands.
        /// </summary>
        private static readonly string FullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, RelativePath);

        public static void SirenPlay()
        {
            // A new loop starts when none exists, the last one has ended (including after a load
            // failure), or SirenStop has cleared the source.
            if (_playbackTask == null || _playbackTask.IsCompleted || _cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                var token = _cancellationTokenSource.Token;

                _playbackTask = Task.Run(() =>
                {
                    var player = new SoundPlayer(FullPath);
                    try
                    {
                        player.Load();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error loading sound file", ex);
                        return;
                    }

                    while (!token.IsCancellationRequested)
                    {
                        // PlaySync blocks until the wav finishes, so cancellation is only seen
                        // between playthroughs and a stop takes effect at the end of the current
                        // one.
                        player.PlaySync();
                    }
                }, token);
            }
        }

        public static void SirenStop()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
        }
    }
}

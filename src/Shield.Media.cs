/*
 * Reads the current system media session to fill the panel's text, buttons, progress bar and
 * cover, and sends play/pause, next and previous commands to it. Every Windows Runtime call goes
 * through WaitOp, which polls the call and gives up with a TimeoutException. SendMediaCommand uses
 * the session last stored by ReadMedia, then calls ReadMedia so the panel shows the new state.
 * ReadMedia skips overlapping refreshes through mediaBusy and returns early while denied is set.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

internal partial class Shield : Application {

    /// <summary>
    /// Polls every 50 ms and, after 100 polls (about five seconds), cancels and throws
    /// TimeoutException. Once the status leaves Started, GetResults returns the value or raises the
    /// call's error, and finally closes the operation on every path.
    /// </summary>
    private static async Task<T> WaitOp<T>(IAsyncOperation<T> op) {
        try {
            for (int pollCount = 0; op.Status == AsyncStatus.Started; pollCount++) {
                if (pollCount == 100) {
                    op.Cancel();
                    throw new TimeoutException();
                }
                await Task.Delay(50);
            }
            return op.GetResults();
        } finally {
            op.Close();
        }
    }

    /// <summary>
    /// cmd 0 toggles play/pause, 1 skips to the next track, and any other value skips back. Being
    /// async void, it catches every failure and shows it through Notice.
    /// </summary>
    private async void SendMediaCommand(int cmd) {
        try {
            GlobalSystemMediaTransportControlsSession current = session;
            if (current == null) {
                return;
            }
            bool succeeded = await WaitOp(cmd == 0 ? current.TryTogglePlayPauseAsync() : cmd == 1 ? current.TrySkipNextAsync() : current.TrySkipPreviousAsync());
            if (!succeeded) {
                Notice("O reprodutor recusou o comando.");
            }
            // Refreshes after both refused and accepted commands so the buttons and play/pause
            // glyph match the player's state.
            ReadMedia();
        } catch (Exception ex) {
            Notice(ex.Message);
        }
    }

    private async void ReadMedia() {
        if (mediaBusy || denied) {
            return;
        }
        // The outer finally clears mediaBusy on every exit, including the early return when no
        // session exists.
        mediaBusy = true;
        try {
            try {
                // The manager is cached after the first successful request; a failed request
                // leaves it null for the next refresh to retry.
                if (manager == null) {
                    manager = await WaitOp(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
                }
                GlobalSystemMediaTransportControlsSession current;
                session = current = manager.GetCurrentSession();
                // Buttons are rebuilt on each refresh, only for the controls the session reports
                // as enabled.
                controls.Children.Clear();
                if (current == null) {
                    track.Text = "Sem sessão de mídia";
                    artist.Text = "";
                    cover.Visibility = Visibility.Collapsed;
                    progress.Width = 0d;
                    // An empty trackKey makes the next session load its cover even if its title
                    // and artist match the last one.
                    trackKey = "";
                    return;
                }
                GlobalSystemMediaTransportControlsSessionMediaProperties mediaInfo = await WaitOp(current.TryGetMediaPropertiesAsync());
                GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo = current.GetPlaybackInfo();
                GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = current.GetTimelineProperties();
                track.Text = mediaInfo.Title;
                artist.Text = mediaInfo.Artist;
                if (playbackInfo != null) {
                    GlobalSystemMediaTransportControlsSessionPlaybackControls available = playbackInfo.Controls;
                    if (available.IsPreviousEnabled) {
                        Add(controls, new UIElement[] { Tool("\uE892", "Anterior", PreviousTrack, 14d, null) });
                    }
                    if (available.IsPlayPauseToggleEnabled) {
                        string glyph = playbackInfo.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? "\uE769" : "\uE768";
                        Add(controls, new UIElement[] { Tool(glyph, "Reproduzir ou pausar", PlayPauseMedia, 15d, null) });
                    }
                    if (available.IsNextEnabled) {
                        Add(controls, new UIElement[] { Tool("\uE893", "Próxima", NextTrack, 14d, null) });
                    }
                }
                // Avoids dividing by a zero or negative length. Example: start 0, position 30 s,
                // end 120 s gives 274 × 30 / 120 = 68.5; the clamp keeps out-of-range positions
                // between 0 and 274.
                if (timeline == null || !(timeline.EndTime > timeline.StartTime)) {
                    progress.Width = 0d;
                } else {
                    double elapsed = (timeline.Position - timeline.StartTime).TotalSeconds;
                    double total = (timeline.EndTime - timeline.StartTime).TotalSeconds;
                    progress.Width = Math.Max(0d, Math.Min(274d, 274d * elapsed / total));
                }
                string trackIdentity = mediaInfo.Title + "|" + mediaInfo.Artist;
                // The cover is hidden first, so a missing or failed thumbnail leaves no stale
                // image.
                if (trackKey != trackIdentity) {
                    trackKey = trackIdentity;
                    cover.Visibility = Visibility.Collapsed;
                    if (mediaInfo.Thumbnail != null) {
                        using (IRandomAccessStreamWithContentType thumbStream = await WaitOp(mediaInfo.Thumbnail.OpenReadAsync())) {
                            // The size bounds also keep the cast to uint below from overflowing.
                            if (thumbStream.Size > 0ul && thumbStream.Size < 8388608ul) {
                                using (DataReader thumbReader = new DataReader(thumbStream)) {
                                    uint thumbSize = await WaitOp(thumbReader.LoadAsync((uint)thumbStream.Size));
                                    byte[] thumbBytes = new byte[thumbSize];
                                    thumbReader.ReadBytes(thumbBytes);
                                    using (MemoryStream buffer = new MemoryStream(thumbBytes)) {
                                        BitmapImage image = new BitmapImage();
                                        image.BeginInit();
                                        image.DecodePixelWidth = 112;
                                        // OnLoad decodes during EndInit, so the MemoryStream can
                                        // be disposed afterward.
                                        image.CacheOption = BitmapCacheOption.OnLoad;
                                        image.StreamSource = buffer;
                                        image.EndInit();
                                        image.Freeze();
                                        cover.Source = image;
                                        cover.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Only UnauthorizedAccessException sets denied and stops later refreshes; other
                // errors let the next refresh try again, and the empty trackKey makes it reload the
                // hidden cover.
                denied = ex is UnauthorizedAccessException;
                trackKey = "";
                track.Text = denied ? "Acesso à mídia negado" : "Sessão indisponível";
                artist.Text = "";
                controls.Children.Clear();
                cover.Visibility = Visibility.Collapsed;
                progress.Width = 0d;
                Settings.Log("Mídia " + ex.GetType().Name);
            }
        } finally {
            mediaBusy = false;
        }
    }

    private sealed class StepCounter {
        public int sent;
        public void Advance(bool right) {
            // Adds 10 when right is true and 1 otherwise.
            sent += right ? 10 : 1;
        }
    }
}

/*
 * Connects a window's media transport controls to the app. Presses of Play, Pause, Next, Previous
 * and Stop become string commands raised through an event. The app pushes track metadata, play
 * state and timeline back to the controls. Metadata updates skip exact repeats and load the
 * thumbnail on a background task. A generation counter plus a lock let only the newest request
 * write to the display updater, and none after Dispose. Calls into the controls swallow
 * exceptions, and the update methods do nothing when the controls could not be obtained.
 */
using Windows.Foundation;
using Windows.Media;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Callevia.Desktop.Smtc;

public sealed class SmtcManager : IDisposable
{
    /// <summary>
    /// Null when the window lookup failed or threw; IsAvailable reports this.
    /// </summary>
    private readonly SystemMediaTransportControls? _smtc;
    /// <summary>
    /// One instance is reused and refilled on every timeline update.
    /// </summary>
    private readonly SystemMediaTransportControlsTimelineProperties _timelineProperties = new();
    private readonly object _metadataUpdateLock = new();

    private bool _isDisposed;
    /// <summary>
    /// Each accepted metadata update takes the next value, and Dispose bumps it too; a background
    /// task writes only if its captured value is still current.
    /// </summary>
    private int _metadataGeneration;

    /// <summary>
    /// These start empty, and a title is never empty after defaulting, so the first UpdateMetadata
    /// call always gets past the repeat check.
    /// </summary>
    private string _lastTitle = "";
    private string _lastArtist = "";
    private string _lastAlbum = "";
    private string _lastArtwork = "";

    public event Action<string>? MediaCommandReceived;

    public SmtcManager(nint hwnd)
    {
        // An exception from the lookup leaves _smtc null. One thrown while configuring leaves
        // _smtc set, possibly without the button handler attached.
        try
        {
            _smtc = SmtcInterop.GetForWindow(hwnd);

            if (_smtc is not null)
            {
                _smtc.IsEnabled = true;
                _smtc.IsPlayEnabled = true;
                _smtc.IsPauseEnabled = true;
                _smtc.IsNextEnabled = true;
                _smtc.IsPreviousEnabled = true;
                _smtc.IsStopEnabled = true;
                // Shows Closed until the first UpdatePlaybackStatus call.
                _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;

                _smtc.ButtonPressed += OnSmtcButtonPressed;
            }
        }
        catch (Exception)
        {
        }
    }

    public bool IsAvailable => _smtc is not null;

    private void OnSmtcButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
    {
        // Buttons other than these five map to null and raise no event.
        var command = args.Button switch
        {
            SystemMediaTransportControlsButton.Play => "play",
            SystemMediaTransportControlsButton.Pause => "pause",
            SystemMediaTransportControlsButton.Next => "next",
            SystemMediaTransportControlsButton.Previous => "prev",
            SystemMediaTransportControlsButton.Stop => "stop",
            _ => null
        };

        if (command is not null)
        {
            MediaCommandReceived?.Invoke(command);
        }
    }

    public void UpdateMetadata(string title, string artist, string album, string artworkUrl, string? localThumbnailPath = null)
    {
        if (_smtc is null) return;

        // A blank title becomes "Callevia" so the overlay never shows an empty title.
        title = string.IsNullOrWhiteSpace(title) ? "Callevia" : title;
        artist = artist ?? string.Empty;
        album = album ?? string.Empty;
        artworkUrl = artworkUrl ?? string.Empty;

        // localThumbnailPath is not part of this comparison. A call that differs only in its local
        // path is ignored.
        if (title == _lastTitle && artist == _lastArtist && album == _lastAlbum && artworkUrl == _lastArtwork)
        {
            return;
        }

        _lastTitle = title;
        _lastArtist = artist;
        _lastAlbum = album;
        _lastArtwork = artworkUrl;

        int generation = Interlocked.Increment(ref _metadataGeneration);

        // Thumbnail loading can await file access, so the rest runs off the caller's thread.
        _ = Task.Run(async () =>
        {
            RandomAccessStreamReference? thumbnailRef = null;

            try
            {
                // A local file is tried first. Any failure falls through to the artwork URL.
                if (!string.IsNullOrWhiteSpace(localThumbnailPath) && File.Exists(localThumbnailPath))
                {
                    try
                    {
                        StorageFile file = await StorageFile.GetFileFromPathAsync(localThumbnailPath);
                        thumbnailRef = RandomAccessStreamReference.CreateFromFile(file);
                    }
                    catch
                    {
                    }
                }

                if (thumbnailRef is null && !string.IsNullOrWhiteSpace(artworkUrl))
                {
                    // Only http and https URLs are used; any other scheme leaves the thumbnail
                    // null.
                    if (artworkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        artworkUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            thumbnailRef = RandomAccessStreamReference.CreateFromUri(new Uri(artworkUrl));
                        }
                        catch
                        {
                        }
                    }
                }

                lock (_metadataUpdateLock)
                {
                    // Example: calls A (generation 1) and B (generation 2) both start. If B
                    // finishes and writes first, A later sees 2 ≠ 1 and returns, so older metadata
                    // never overwrites newer.
                    if (_isDisposed || generation != Volatile.Read(ref _metadataGeneration))
                    {
                        return;
                    }

                    SystemMediaTransportControlsDisplayUpdater updater = _smtc.DisplayUpdater;
                    updater.Type = MediaPlaybackType.Music;
                    updater.MusicProperties.Title = title;
                    updater.MusicProperties.Artist = artist;
                    updater.MusicProperties.AlbumTitle = album;
                    // A null reference clears any earlier thumbnail.
                    updater.Thumbnail = thumbnailRef;
                    updater.Update();
                }

                thumbnailRef = null;
            }
            catch (Exception)
            {
            }
        });
    }

    public void UpdatePlaybackStatus(bool isPlaying)
    {
        if (_smtc is null) return;

        try
        {
            _smtc.PlaybackStatus = isPlaying ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
        }
        catch (Exception)
        {
        }
    }

    public void UpdateTimeline(double durationSeconds, double positionSeconds)
    {
        // A duration of zero or less is ignored, leaving the previous timeline in place.
        if (_smtc is null || durationSeconds <= 0)
        {
            return;
        }

        try
        {
            _timelineProperties.StartTime = TimeSpan.Zero;
            _timelineProperties.MinSeekTime = TimeSpan.Zero;
            _timelineProperties.EndTime = TimeSpan.FromSeconds(durationSeconds);
            _timelineProperties.MaxSeekTime = TimeSpan.FromSeconds(durationSeconds);
            // Position is capped at the duration, e.g. position 200 with duration 180 is reported
            // as 180.
            _timelineProperties.Position = TimeSpan.FromSeconds(Math.Min(positionSeconds, durationSeconds));
            _smtc.UpdateTimelineProperties(_timelineProperties);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Taking the lock waits out a metadata update already under way.
        lock (_metadataUpdateLock)
        {
            _isDisposed = true;
            // Bumping the generation also makes any task that reaches the lock later return
            // without writing.
            Interlocked.Increment(ref _metadataGeneration);
        }

        if (_smtc is not null)
        {
            try
            {
                // Unhooking first stops button presses from raising MediaCommandReceived after
                // disposal.
                _smtc.ButtonPressed -= OnSmtcButtonPressed;
                _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
                _smtc.IsEnabled = false;
            }
            catch
            {
            }
        }
    }
}

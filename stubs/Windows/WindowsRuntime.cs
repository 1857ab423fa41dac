// Stand-in for the Windows Runtime types that src/Smtc uses. The Windows Runtime exists only on
// Windows: there SmtcInterop hands out the real controls; here its libraries are absent, so
// SmtcManager.IsAvailable is false and these types are only compiled against. Called members only.

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum MediaPlaybackStatus { Closed, Changing, Stopped, Playing, Paused }

    public enum MediaPlaybackType { Unknown, Music, Video, Image }

    public enum SystemMediaTransportControlsButton { Play, Pause, Stop, Record, FastForward, Rewind, Next, Previous, ChannelUp, ChannelDown }

    public sealed class SystemMediaTransportControlsButtonPressedEventArgs
    {
        public SystemMediaTransportControlsButton Button { get; set; }
    }

    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string AlbumTitle { get; set; } = "";
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();
        public RandomAccessStreamReference? Thumbnail { get; set; }
        public void Update() { }
    }

    public sealed class SystemMediaTransportControlsTimelineProperties
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan MinSeekTime { get; set; }
        public TimeSpan MaxSeekTime { get; set; }
        public TimeSpan Position { get; set; }
    }

    public sealed class SystemMediaTransportControls
    {
        /// <summary>
        /// This stub ignores the pointer and gives a new, unconnected object, while the Windows
        /// Runtime version wraps the native controls that the pointer refers to.
        /// </summary>
        public static SystemMediaTransportControls FromAbi(IntPtr thisPtr) => new();

        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public bool IsStopEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new();

        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs>? ButtonPressed;

        public void UpdateTimelineProperties(SystemMediaTransportControlsTimelineProperties timelineProperties) { }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        /// <summary>
        /// This stub does not check the path, while the Windows Runtime call fails for a file that
        /// does not exist.
        /// </summary>
        public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.FromResult(new StorageFile());
    }
}

namespace Windows.Storage.Streams
{
    public sealed class RandomAccessStreamReference
    {
        public static RandomAccessStreamReference CreateFromFile(StorageFile file) => new();

        public static RandomAccessStreamReference CreateFromUri(Uri uri) => new();
    }
}

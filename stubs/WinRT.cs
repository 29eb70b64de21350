// Stand-in for the Windows-only WinRT media-session API (Windows.Foundation async operations,
// Windows.Media.Control's GlobalSystemMediaTransportControls session manager and session,
// Windows.Storage.Streams' DataReader and thumbnail streams), which no served package gives to net48.
// Only the members Shield calls. The manager has no current session unless one was given to it;
// operations complete at once; the DataReader really reads the bytes of the stream it is given.
using System;

namespace Windows.Foundation {
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T> {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
        void Cancel();
        void Close();
    }

    /// <summary>An operation that has already completed with its result or failed with its error.</summary>
    public sealed class Done<T> : IAsyncOperation<T> {
        readonly T result;
        AsyncOperationCompletedHandler<T> completed;
        public Done(T result, Exception error = null) { this.result = result; ErrorCode = error; Status = error == null ? AsyncStatus.Completed : AsyncStatus.Error; }
        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }
        // As in WinRT, a handler set on a finished operation is called at once.
        public AsyncOperationCompletedHandler<T> Completed { get { return completed; } set { completed = value; if (value != null) value(this, Status); } }
        public T GetResults() { if (ErrorCode != null) throw ErrorCode; if (Status == AsyncStatus.Canceled) throw new OperationCanceledException(); return result; }
        public void Cancel() { if (Status == AsyncStatus.Started) Status = AsyncStatus.Canceled; }
        public void Close() { completed = null; }
    }
}

namespace Windows.Storage.Streams {
    using Windows.Foundation;

    public interface IInputStream : IDisposable { int Read(byte[] buffer, int offset, int count); }
    public interface IRandomAccessStreamWithContentType : IDisposable { ulong Size { get; } IInputStream GetInputStreamAt(ulong position); }
    public interface IRandomAccessStreamReference { IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync(); }

    /// <summary>A thumbnail held in memory.</summary>
    public sealed class InMemoryStream : IRandomAccessStreamWithContentType, IRandomAccessStreamReference {
        readonly byte[] bytes;
        public InMemoryStream(byte[] bytes) { this.bytes = bytes; }
        public ulong Size { get { return (ulong)bytes.Length; } }
        public IInputStream GetInputStreamAt(ulong position) { return new Input(new System.IO.MemoryStream(bytes, (int)position, bytes.Length - (int)position, false)); }
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() { return new Done<IRandomAccessStreamWithContentType>(this); }
        public void Dispose() { }
        sealed class Input : IInputStream {
            readonly System.IO.Stream stream;
            public Input(System.IO.Stream stream) { this.stream = stream; }
            public int Read(byte[] buffer, int offset, int count) { return stream.Read(buffer, offset, count); }
            public void Dispose() { stream.Dispose(); }
        }
    }

    public sealed class DataReader : IDisposable {
        readonly IInputStream input;
        byte[] loaded = new byte[0];
        int next;
        public DataReader(IInputStream input) { this.input = input; }
        public DataReader(IRandomAccessStreamWithContentType stream) : this(stream.GetInputStreamAt(0)) { }
        /// <summary>Reads up to count bytes from the stream and completes with the number read.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count) {
            byte[] buffer = new byte[count];
            int total = 0, read;
            while (total < buffer.Length && (read = input.Read(buffer, total, buffer.Length - total)) > 0) total += read;
            Array.Resize(ref buffer, total);
            loaded = buffer;
            next = 0;
            return new Done<uint>((uint)total);
        }
        public void ReadBytes(byte[] value) {
            if (value.Length > loaded.Length - next) throw new InvalidOperationException("DataReader: bytes not loaded");
            Array.Copy(loaded, next, value, 0, value.Length);
            next += value.Length;
        }
        public void Dispose() { input.Dispose(); }
    }
}

namespace Windows.Media.Control {
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        static GlobalSystemMediaTransportControlsSession given;
        readonly GlobalSystemMediaTransportControlsSession current;
        GlobalSystemMediaTransportControlsSessionManager(GlobalSystemMediaTransportControlsSession current) { this.current = current; }
        /// <summary>Gives the session that later managers report as current; null for none.</summary>
        public static void Give(GlobalSystemMediaTransportControlsSession session) { given = session; }
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() { return new Done<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager(given)); }
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return current; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
        public string Title { get; set; }
        public string Artist { get; set; }
        public IRandomAccessStreamReference Thumbnail { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls {
        public bool IsPreviousEnabled { get; set; }
        public bool IsPlayPauseToggleEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan Position { get; set; }
    }

    /// <summary>A player's session: the commands change its playback state and track number.</summary>
    public sealed class GlobalSystemMediaTransportControlsSession {
        public string SourceAppUserModelId { get; set; }
        public GlobalSystemMediaTransportControlsSessionMediaProperties Media = new GlobalSystemMediaTransportControlsSessionMediaProperties();
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo Playback = new GlobalSystemMediaTransportControlsSessionPlaybackInfo { Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls() };
        public GlobalSystemMediaTransportControlsSessionTimelineProperties Timeline = new GlobalSystemMediaTransportControlsSessionTimelineProperties();
        public int Track;
        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() { return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(Media); }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return Playback; }
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return Timeline; }
        public IAsyncOperation<bool> TryPlayAsync() { return Set(Playback.Controls.IsPlayPauseToggleEnabled, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing); }
        public IAsyncOperation<bool> TryPauseAsync() { return Set(Playback.Controls.IsPlayPauseToggleEnabled, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused); }
        public IAsyncOperation<bool> TryTogglePlayPauseAsync() { return Playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? TryPauseAsync() : TryPlayAsync(); }
        public IAsyncOperation<bool> TrySkipNextAsync() { return Skip(Playback.Controls.IsNextEnabled, 1); }
        public IAsyncOperation<bool> TrySkipPreviousAsync() { return Skip(Playback.Controls.IsPreviousEnabled, -1); }
        IAsyncOperation<bool> Set(bool enabled, GlobalSystemMediaTransportControlsSessionPlaybackStatus status) { if (enabled) Playback.PlaybackStatus = status; return new Done<bool>(enabled); }
        IAsyncOperation<bool> Skip(bool enabled, int step) { if (enabled) { Track += step; Timeline.Position = TimeSpan.Zero; } return new Done<bool>(enabled); }
    }
}

// Stand-in for Windows' media-session service (WinRT Windows.Media.Control, the system media transport controls),
// which has no net48 package and does not exist off Windows. Only the members BloodyNative.cs (Smtc) calls.
// There is no media-session service on this machine, so the manager holds no current session.
using System;
using System.Threading.Tasks;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
            => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => null;
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties?> TryGetMediaPropertiesAsync()
            => Task.FromResult<GlobalSystemMediaTransportControlsSessionMediaProperties?>(null);
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => new();
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new();
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan Position { get; set; }
        public DateTimeOffset LastUpdatedTime { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; set; } = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
    }
}

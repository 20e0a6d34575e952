// Stand-in for NAudio.Wasapi's device layer (Windows audio endpoints through COM), used where
// Windows audio is not there. It has only the members MeetingBuddy's capture service and meeting
// detector call. Its devices are WAV files in a folder (MEETINGBUDDY_AUDIO_DEVICES, by default
// "MeetingBuddy/audio-devices" under the local application data folder): "microphones/*.wav" are
// capture devices and "speakers/*.wav" render devices, the first of each by name the default.
// A speaker's active audio sessions are the lines of the ".sessions" text file beside its WAV.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public static string Root =>
            Environment.GetEnvironmentVariable("MEETINGBUDDY_AUDIO_DEVICES") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MeetingBuddy", "audio-devices");

        private static string FolderOf(DataFlow flow) =>
            Path.Combine(Root, flow == DataFlow.Capture ? "microphones" : "speakers");

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            var flows = dataFlow == DataFlow.All ? new[] { DataFlow.Render, DataFlow.Capture } : new[] { dataFlow };
            if ((stateMask & DeviceState.Active) == 0) return Array.Empty<MMDevice>();
            return flows.SelectMany(f => Directory.Exists(FolderOf(f))
                    ? Directory.GetFiles(FolderOf(f), "*.wav").Order(StringComparer.Ordinal)
                    : Enumerable.Empty<string>())
                .Select(p => new MMDevice(p)).ToList();
        }

        public MMDevice GetDevice(string id) =>
            File.Exists(id) ? new MMDevice(id) : throw new ArgumentException($"No audio device {id}.", nameof(id));

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            EnumerateAudioEndPoints(dataFlow, DeviceState.Active).Any();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault()
            ?? throw new InvalidOperationException($"No {dataFlow} audio device in {FolderOf(dataFlow)}.");

        public void Dispose()
        {
        }
    }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string wavPath) => ID = wavPath;

        /// <summary>The device's WAV file.</summary>
        public string ID { get; }
        public string FriendlyName => Path.GetFileNameWithoutExtension(ID);
        public DeviceState State => DeviceState.Active;
        public AudioSessionManager AudioSessionManager => new(Path.ChangeExtension(ID, ".sessions"));

        public void Dispose()
        {
        }
    }

    public sealed class AudioSessionManager
    {
        private readonly string _file;

        internal AudioSessionManager(string file) => _file = file;

        /// <summary>Read anew on each call, so editing the file starts or ends a session.</summary>
        public SessionCollection Sessions => new(File.Exists(_file)
            ? File.ReadAllLines(_file).Where(l => l.Trim().Length > 0).Select(l => new AudioSessionControl(l.Trim())).ToList()
            : new List<AudioSessionControl>());
    }

    public sealed class SessionCollection
    {
        private readonly IReadOnlyList<AudioSessionControl> _sessions;

        internal SessionCollection(IReadOnlyList<AudioSessionControl> sessions) => _sessions = sessions;

        public int Count => _sessions.Count;
        public AudioSessionControl this[int index] => _sessions[index];
    }

    public sealed class AudioSessionControl
    {
        internal AudioSessionControl(string identifier) => GetSessionIdentifier = identifier;

        public AudioSessionState State => AudioSessionState.AudioSessionStateActive;
        public string GetSessionIdentifier { get; }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState
    {
        AudioSessionStateInactive = 0,
        AudioSessionStateActive = 1,
        AudioSessionStateExpired = 2,
    }
}

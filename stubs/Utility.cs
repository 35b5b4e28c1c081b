// STAND-IN for the RTI Connext DDS .NET API: signatures from the call sites in src, to be given working behaviour.
#nullable enable
namespace Rti.Utility
{
    [Flags] public enum ContentKind { None = 0, Default = 0, User = 1, Encrypted = 2, All = User | Encrypted }
    [Flags] public enum TrafficKind { None = 0, Out = 1, In = 2, Default = Out | In, All = Default }
    public sealed class HeapMonitor : IDisposable
    {
        public sealed class Snapshot { }
        public static void Enable() { }
        public static HeapMonitor Instance { get; } = new();
        public Snapshot TakeSnapshot(string fileName, bool printDetails) => new();
        public void Pause() { }
        public void Resume() { }
        public void Dispose() { }
    }
    public sealed class NetworkCaptureParams
    {
        public IList<string> Transports { get; set; } = new List<string>();
        public ContentKind DroppedContent { get; set; }
        public TrafficKind Traffic { get; set; }
        public bool ParseEncryptedContent { get; set; }
        public int FrameQueueSize { get; set; }
    }
    public sealed class NetworkCapture : IDisposable
    {
        public static void Enable() { }
        public static void Disable() { }
        public static void SetDefaultParams(NetworkCaptureParams p) { }
        public static NetworkCapture Start(Rti.Dds.Domain.DomainParticipant participant, string fileName) => new();
        public static NetworkCapture Start(Rti.Dds.Domain.DomainParticipant participant, string fileName, NetworkCaptureParams p) => new();
        public static NetworkCapture Start(string fileName) => new();
        public static NetworkCapture Start(string fileName, NetworkCaptureParams p) => new();
        public void Pause() { }
        public void Resume() { }
        public void Dispose() { }
    }
}

// STAND-IN for the RTI Connext DDS .NET API: plain replacements for the network capture and heap
// monitor tools, writing text files from the in-process bus and the managed heap.
#nullable enable
using DdsException = Omg.Dds.Core.DdsException;

namespace Rti.Utility
{
    [Flags] public enum ContentKind { None = 0, Default = 0, User = 1, Encrypted = 2, All = User | Encrypted }
    [Flags] public enum TrafficKind { None = 0, Out = 1, In = 2, Default = Out | In, All = Default }

    /// <summary>Writes a snapshot file with the process's managed-memory figures.</summary>
    public sealed class HeapMonitor : IDisposable
    {
        /// <summary>What one TakeSnapshot wrote.</summary>
        public sealed class Snapshot
        {
            internal Snapshot(string fileName, long totalMemory) { FileName = fileName; TotalMemory = totalMemory; }
            /// <summary>Full path of the snapshot file.</summary>
            public string FileName { get; }
            /// <summary>Bytes allocated on the managed heap (GC.GetTotalMemory).</summary>
            public long TotalMemory { get; }
        }

        private static volatile bool enabled;
        private volatile bool paused;

        /// <summary>Must be called before snapshots can be taken.</summary>
        public static void Enable() => enabled = true;
        public static HeapMonitor Instance { get; } = new();

        /// <summary>Writes the figures to <paramref name="fileName"/>; details add the per-generation sizes.</summary>
        public Snapshot TakeSnapshot(string fileName, bool printDetails)
        {
            if (!enabled) throw new DdsException("HeapMonitor is not enabled");
            var total = GC.GetTotalMemory(false);
            var info = GC.GetGCMemoryInfo();
            var lines = new List<string>
            {
                $"time={DateTime.UtcNow:O}",
                $"tracking={(paused ? "paused" : "active")}",
                $"total_memory={total}",
                $"heap_size={info.HeapSizeBytes}",
                $"committed={info.TotalCommittedBytes}",
                $"fragmented={info.FragmentedBytes}",
                $"total_allocated={GC.GetTotalAllocatedBytes()}",
            };
            if (printDetails)
            {
                lines.AddRange(info.GenerationInfo.ToArray().Select((g, i) => $"generation{i}_size={g.SizeAfterBytes}"));
                lines.AddRange(Enumerable.Range(0, GC.MaxGeneration + 1).Select(i => $"generation{i}_collections={GC.CollectionCount(i)}"));
            }
            var path = Path.GetFullPath(fileName);
            File.WriteAllLines(path, lines);
            return new Snapshot(path, total);
        }

        /// <summary>Later snapshots are marked as taken while tracking was paused.</summary>
        public void Pause() => paused = true;
        public void Resume() => paused = false;
        /// <summary>Switches the monitor off until Enable is called again.</summary>
        public void Dispose() => enabled = false;
    }

    public sealed class NetworkCaptureParams
    {
        public IList<string> Transports { get; set; } = new List<string>();
        public ContentKind DroppedContent { get; set; } = ContentKind.Default;
        public TrafficKind Traffic { get; set; } = TrafficKind.Default;
        public bool ParseEncryptedContent { get; set; }
        public int FrameQueueSize { get; set; }
    }

    /// <summary>
    /// Writes one line per sample delivered in the captured domain (every domain without a participant)
    /// while not paused: "OUT|IN domain=… topic=… sample=…", as the params' Traffic allows.
    /// </summary>
    public sealed class NetworkCapture : IDisposable
    {
        private static readonly object gate = new();
        private static readonly List<NetworkCapture> running = new();
        private static bool enabled;
        private static NetworkCaptureParams defaults = new();

        private readonly StreamWriter writer;
        private readonly int? domainId;
        private readonly TrafficKind traffic;
        private bool paused, closed;

        private NetworkCapture(string fileName, int? domainId, NetworkCaptureParams p)
        {
            writer = new StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            this.domainId = domainId;
            traffic = p.Traffic;
            Rti.Dds.Core.DeliveryLog.Delivered += OnDelivered;
        }

        /// <summary>Must be called before Start.</summary>
        public static void Enable() { lock (gate) enabled = true; }

        /// <summary>Stops every running capture.</summary>
        public static void Disable()
        {
            NetworkCapture[] all;
            lock (gate) { enabled = false; all = running.ToArray(); }
            foreach (var capture in all) capture.Dispose();
        }

        /// <summary>Params for the Start forms that take none; copied at the call.</summary>
        public static void SetDefaultParams(NetworkCaptureParams p)
        {
            lock (gate) defaults = new NetworkCaptureParams { Transports = p.Transports.ToList(), DroppedContent = p.DroppedContent, Traffic = p.Traffic, ParseEncryptedContent = p.ParseEncryptedContent, FrameQueueSize = p.FrameQueueSize };
        }

        public static NetworkCapture Start(Rti.Dds.Domain.DomainParticipant participant, string fileName) => Begin(fileName, participant.DomainId, null);
        public static NetworkCapture Start(Rti.Dds.Domain.DomainParticipant participant, string fileName, NetworkCaptureParams p) => Begin(fileName, participant.DomainId, p);
        public static NetworkCapture Start(string fileName) => Begin(fileName, null, null);
        public static NetworkCapture Start(string fileName, NetworkCaptureParams p) => Begin(fileName, null, p);

        private static NetworkCapture Begin(string fileName, int? domainId, NetworkCaptureParams? p)
        {
            lock (gate)
            {
                if (!enabled) throw new DdsException("NetworkCapture is not enabled");
                var capture = new NetworkCapture(fileName, domainId, p ?? defaults);
                running.Add(capture);
                return capture;
            }
        }

        private void OnDelivered(int domain, string topicName, object sample, bool incoming)
        {
            if (domainId is { } d && d != domain) return;
            if (!traffic.HasFlag(incoming ? TrafficKind.In : TrafficKind.Out)) return;
            lock (writer)
            {
                if (!paused && !closed)
                    writer.WriteLine($"{(incoming ? "IN" : "OUT")} domain={domain} topic={topicName} sample={sample}");
            }
        }

        public void Pause() { lock (writer) paused = true; }
        public void Resume() { lock (writer) paused = false; }

        /// <summary>Stops capturing and closes the file.</summary>
        public void Dispose()
        {
            Rti.Dds.Core.DeliveryLog.Delivered -= OnDelivered;
            lock (gate) running.Remove(this);
            lock (writer) { closed = true; writer.Dispose(); }
        }
    }
}

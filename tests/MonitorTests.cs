using ElviLor.Enc.Net;

namespace ElviLor.Enc.Net.Tests;

/// <summary>A sample type for the capture test; its ToString is what the capture file shows.</summary>
public sealed record CaptureMessage(int Id);

public class MonitorTests
{
    [Fact]
    public void NetworkCaptureWritesWhatWasSentWhileNotPaused()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using (var participant = DomainParticipantInstance.Create(62))
        {
            participant.GetOrCreateSubscriber().GetOrCreateDataReader(TopicKey.Create(typeof(CaptureMessage), "CaptureTopic"));
            using var capture = RtiNetworkCapture.Start(participant, file, new RtiNetworkCaptureParams { Traffic = TrafficKind.Out });
            participant.Write(new CaptureMessage(1), "CaptureTopic");
            capture.Pause();
            participant.Write(new CaptureMessage(2), "CaptureTopic");
            capture.Resume();
            participant.Write(new CaptureMessage(3), "CaptureTopic");
        }

        Assert.Equal(new[]
        {
            $"OUT domain=62 topic=CaptureTopic sample={new CaptureMessage(1)}",
            $"OUT domain=62 topic=CaptureTopic sample={new CaptureMessage(3)}",
        }, File.ReadAllLines(file));
        File.Delete(file);
    }

    [Fact]
    public void HeapMonitorWritesNamedAndUnnamedSnapshots()
    {
        using var monitor = new RtiHeapMonitor();
        var named = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        var snapshot = monitor.TakeSnapshot(named, printDetails: true);
        var unnamed = monitor.TakeSnapshot();

        Assert.Equal(named, snapshot.FileName);
        Assert.Contains($"total_memory={snapshot.TotalMemory}", File.ReadAllLines(named));
        Assert.Equal(Directory.GetCurrentDirectory(), Path.GetDirectoryName(unnamed.FileName));
        Assert.True(File.Exists(unnamed.FileName));
        File.Delete(named);
        File.Delete(unnamed.FileName);
    }
}

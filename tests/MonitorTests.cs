/*
 * These tests check the capture wrapper's text output, one "OUT|IN domain=… topic=… sample=…" line
 * per delivered sample with the sample's ToString, and the heap monitor's snapshot files. Captures
 * use fixed domains 62 to 64 and temporary files, which each test deletes at its end.
 */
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
            // The reader gives the writes on CaptureTopic a subscriber to reach.
            participant.GetOrCreateSubscriber().GetOrCreateDataReader(TopicKey.Create(typeof(CaptureMessage), "CaptureTopic"));
            // With Traffic set to Out, the reader's receipt is not logged, so each write yields
            // one OUT line. Message 2, written while paused, is skipped, so the file holds 1 and
            // 3.
            using var capture = RtiNetworkCapture.Start(participant, file, new RtiNetworkCaptureParams { Traffic = TrafficKind.Out });
            participant.Write(new CaptureMessage(1), "CaptureTopic");
            capture.Pause();
            participant.Write(new CaptureMessage(2), "CaptureTopic");
            capture.Resume();
            // Another capture ending leaves this one running.
            RtiNetworkCapture.Start(participant, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).Dispose();
            // Written after another capture was disposed; its line in the file shows this capture
            // still logs.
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
    public void CaptureStartFormsFollowTheirDomainAndTheDefaultParams()
    {
        var files = Enumerable.Range(0, 3).Select(_ => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).ToArray();
        using (var first = DomainParticipantInstance.Create(63))
        using (var second = DomainParticipantInstance.Create(64))
        {
            first.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(CaptureMessage));
            second.GetOrCreateSubscriber().GetOrCreateDataReader(typeof(CaptureMessage));
            // The Start forms without params take these defaults at the call. files[0] follows
            // only domain 63 and logs In; files[1] follows every domain with Out; files[2] follows
            // every domain with the In defaults.
            RtiNetworkCapture.SetDefaultParams(new RtiNetworkCaptureParams { Traffic = TrafficKind.In });
            var captures = new[]
            {
                RtiNetworkCapture.Start(first, files[0]),
                RtiNetworkCapture.Start(files[1], new RtiNetworkCaptureParams { Traffic = TrafficKind.Out }),
                RtiNetworkCapture.Start(files[2]),
            };
            first.Write(new CaptureMessage(1));
            second.Write(new CaptureMessage(2));
            foreach (var capture in captures) capture.Dispose();
            // Defaults are shared across the process, so they are reset to Default traffic (Out
            // and In) for later parameterless starts.
            RtiNetworkCapture.SetDefaultParams(new RtiNetworkCaptureParams());
        }

        string Line(string direction, int domain, int id) => $"{direction} domain={domain} topic=CaptureMessage sample={new CaptureMessage(id)}";
        Assert.Equal(new[] { Line("IN", 63, 1) }, File.ReadAllLines(files[0]));
        Assert.Equal(new[] { Line("OUT", 63, 1), Line("OUT", 64, 2) }, File.ReadAllLines(files[1]));
        Assert.Equal(new[] { Line("IN", 63, 1), Line("IN", 64, 2) }, File.ReadAllLines(files[2]));
        foreach (var file in files) File.Delete(file);
    }

    [Fact]
    public void HeapMonitorWritesNamedAndUnnamedSnapshots()
    {
        // A named snapshot goes to the given path; an unnamed one goes to the current directory.
        using var monitor = new RtiHeapMonitor();
        var named = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        var snapshot = monitor.TakeSnapshot(named, printDetails: true);
        var unnamed = monitor.TakeSnapshot();

        // The temp path is already absolute, so the full path returned equals the name passed in.
        Assert.Equal(named, snapshot.FileName);
        // The file's total_memory line carries the same value the snapshot returns.
        Assert.Contains($"total_memory={snapshot.TotalMemory}", File.ReadAllLines(named));
        Assert.Equal(Directory.GetCurrentDirectory(), Path.GetDirectoryName(unnamed.FileName));
        Assert.True(File.Exists(unnamed.FileName));
        File.Delete(named);
        File.Delete(unnamed.FileName);
    }
}

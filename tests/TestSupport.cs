using System.Reactive.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviLor.Enc.Net.Tests;

public class Inner
{
    public string Label { get; set; } = "";
}

/// <summary>The sample type of the end-to-end tests.</summary>
public class Ping : IEquatable<Ping>
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public Inner Inner { get; set; } = new();
    public List<int> Values { get; set; } = new();

    public bool Equals(Ping? other) => other != null && Id == other.Id && Text == other.Text
        && Inner.Label == other.Inner.Label && Values.SequenceEqual(other.Values);
    public override bool Equals(object? obj) => Equals(obj as Ping);
    public override int GetHashCode() => Id;
}

/// <summary>A second sample type, for type mismatches.</summary>
public class Pong : IEquatable<Pong>
{
    public int Id { get; set; }
    public bool Equals(Pong? other) => other?.Id == Id;
    public override bool Equals(object? obj) => Equals(obj as Pong);
    public override int GetHashCode() => Id;
}

static class TestSupport
{
    private static int _domain = 100;

    /// <summary>Each test takes its own domain, so no two tests share an in-process bus.</summary>
    public static int NextDomain() => Interlocked.Increment(ref _domain);

    public static List<T> Collect<T>(this IObservable<T> source, out IDisposable subscription)
    {
        var items = new List<T>();
        subscription = source.Subscribe(item => { lock (items) items.Add(item); });
        return items;
    }

    /// <summary>Waits until the condition holds (delivery may end on another thread).</summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds = 2000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public static Ping Ping(int id, string text = "") => new() { Id = id, Text = text, Inner = new() { Label = "L" + id }, Values = { id, id + 1 } };
}

using ElviLor.Enc.Net;

// Publishes one Chat sample per argument on domain 0 and prints every sample the reader receives.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <message> [<message> ...]");
    return 1;
}

using var transport = DDSBuilder.Create()
    .WithDomain(0)
    .WithTopics(DDSFactory.Topic<Chat>())
    .WithDataWriters(DDSFactory.DataWriter<Chat>())
    .WithDataReaders(DDSFactory.DataReader<Chat>())
    .Build();

var received = new List<Chat>();
transport.DataReceived += (_, sample) =>
{
    lock (received) received.Add((Chat)sample);
    Console.WriteLine($"received: {sample}");
};
using var binding = transport.Bind<Chat>();

for (int i = 0; i < args.Length; i++)
{
    transport.Write(new Chat { Id = i, Text = args[i] });
}

// Delivery is in-process; wait briefly in case a reader callback runs on another thread.
for (int wait = 0; wait < 50 && received.Count < args.Length; wait++) Thread.Sleep(20);
return received.Count == args.Length ? 0 : 2;

public class Chat : IEquatable<Chat>
{
    public int Id { get; set; }
    public string Text { get; set; } = "";

    public bool Equals(Chat? other) => other != null && Id == other.Id && Text == other.Text;
    public override bool Equals(object? obj) => Equals(obj as Chat);
    public override int GetHashCode() => HashCode.Combine(Id, Text);
    public override string ToString() => $"Chat #{Id}: {Text}";
}

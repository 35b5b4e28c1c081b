// STAND-IN for the RTI Connext DDS .NET API: the in-process bus reports each delivered sample here,
// so the NetworkCapture stand-in can write its capture file.
namespace Rti.Dds.Core;

internal static class DeliveryLog
{
    /// <summary>domain id, topic name, sample, incoming (true when a reader received it, false when a writer sent it)</summary>
    internal static event Action<int, string, object, bool>? Delivered;

    internal static void Raise(int domainId, string topicName, object sample, bool incoming) =>
        Delivered?.Invoke(domainId, topicName, sample, incoming);
}

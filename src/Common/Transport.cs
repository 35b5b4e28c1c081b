/*
 * Defines channel and transport state values and the interfaces through which a transport's
 * channel pipeline, when present, passes on received messages and read-complete signals.
 */
namespace ElviLor.Enc.Common;

public enum ChannelType
{
    DDS
}

public enum TransportState
{
    Inactive,
    Active,
    Closed
}

/// <summary>
/// 수신 메시지를 트랜스포트의 이벤트로 전달하는 파이프라인
/// </summary>
public interface IChannelPipeline
{
    void FireChannelRead(object msg);

    void FireChannelReadComplete();
}

public interface IChannel
{
    IChannelPipeline? Pipeline { get; }
}

public interface ITransport : IDisposable
{
    IChannel? Channel { get; }
}

using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net;
/// <summary>
/// Write 데이터 레코드
/// </summary>
/// <param name="Key">토픽 키</param>
/// <param name="Sample">샘플</param>
public record WriteData(TopicKey Key, object Sample)
{
    /// <summary>
    /// Write 데이터 생성
    /// </summary>
    /// <param name="topicName">토픽 이름</param>
    /// <param name="typeName">타입 이름</param>
    /// <param name="sample">샘플</param>
    /// <returns>Write 데이터, 샘플이 없으면 null</returns>
    public static WriteData? Create(string topicName, string typeName, object sample) =>
        sample == default
            ? null
            : new WriteData(TopicKey.Create(sample.GetType(), topicName, typeName), sample);

    /// <summary>
    /// Write 데이터 생성
    /// </summary>
    /// <param name="topicName">토픽 이름</param>
    /// <param name="sample">샘플</param>
    /// <returns>Write 데이터, 샘플이 없으면 null</returns>
    public static WriteData? Create(string topicName, object sample) =>
        Create(topicName, "", sample);

    /// <summary>
    /// Write 데이터 생성
    /// </summary>
    /// <param name="sample">샘플</param>
    /// <returns>Write 데이터, 샘플이 없으면 null</returns>
    public static WriteData? Create(object sample) =>
        Create("", "", sample);
}

namespace ElviLor.Enc.Net;

/// <summary>
/// 키를 가진 DDS 인스턴스 기본 클래스
/// </summary>
public abstract class DdsInstance<TKey> : DdsInstance, IDdsInstance<TKey>
{
    /// <summary>
    /// Init-only, so the key is fixed once the instance is constructed.
    /// </summary>
    public abstract TKey Key { get; init; }
}

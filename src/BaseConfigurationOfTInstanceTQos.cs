namespace ElviLor.Enc.Net;

/// <summary>
/// 구성 클래스가 구현해야 하는 인터페이스입니다.
/// </summary>
/// <typeparam name="T">셀프 참조 타입</typeparam>
internal interface IDdsConfiguration<out T>
{
    /// <summary>
    /// Returns the configuration type itself so calls can be chained.
    /// </summary>
    T WithQos(string profile);
}

/// <summary>
/// Records make every With method return a changed copy; the original configuration is never
/// modified.
/// </summary>
internal abstract record BaseConfiguration<TInstance, TQos> : IDdsConfiguration<TInstance> where TInstance : BaseConfiguration<TInstance, TQos>
{
    /// <summary>
    /// Qos 리졸버
    /// 프로필을 전달하면 Qos를 반환합니다.
    /// </summary>
    protected abstract Func<string, TQos> QosResolver { get; init; }

    public abstract TQos Qos { get; init; }

    /// <summary>
    /// 조회 엔티티 사용 여부
    /// </summary>
    public bool UseLookupEntity { get; init; } = false;

    /// <summary>
    /// A null from the resolver throws here, so callers never receive a null Qos.
    /// </summary>
    protected TQos GetQos(string profile)
    {
        if (QosResolver.Invoke(profile) is not TQos qos)
        {
            throw new InvalidOperationException($"프로필에 대한 QoS를 가져오지 못했습니다: {profile}");
        }

        return qos;
    }

    /// <summary>
    /// 지정된 프로필로 QOS 값을 설정합니다.
    /// </summary>
    /// <param name="profile">프로필</param>
    /// <returns>프로필이 설정된 인스턴스 설정</returns>
    public virtual TInstance WithQos(string profile)
    {
        // An empty or null profile keeps the current Qos and returns this same instance, not a
        // copy; whitespace is not treated as empty.
        if (string.IsNullOrEmpty(profile))
        {
            return (TInstance)this;
        }

        var qos = GetQos(profile);

        // The with expression copies every property, including QosResolver and UseLookupEntity,
        // and replaces only Qos.
        return (TInstance)(this with { Qos = qos });
    }

    /// <summary>
    /// 조회 계열로 생성합니다.
    /// </summary>
    /// <returns>조회 계열 인스턴스</returns>
    public TInstance WithLookup(bool useLookupEntity = true)
    {
        // This copies the record, so Qos and the resolver stay as they were.
        return (TInstance)(this with { UseLookupEntity = useLookupEntity });
    }
}

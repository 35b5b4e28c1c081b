using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 엔터티 프로바이더 클래스
/// DDS 엔터티를 래핑하여 공통 기능을 제공합니다.
/// </summary>
/// <typeparam name="TEntity">DDS 엔터티 타입 (Topic, Publisher, Subscriber 등)</typeparam>
public class DdsEntityProvider<TEntity> : IDdsEntityProvider<TEntity> where TEntity : Entity
{
    /// <summary>
    /// Sentinel value for a domain id that has not been assigned.
    /// </summary>
    public const int InvalidDomainId = -1;

    /// <summary>
    /// DDS 엔터티
    /// </summary>
    public TEntity? Entity { get; internal set; }
    
    /// <summary>
    /// 엔터티 초기화 여부
    /// </summary>
    public bool IsInitialized => Entity != null;

    /// <summary>
    /// 엔터티 활성화 여부
    /// </summary>
    public bool Enabled => Entity?.Enabled ?? false;

    /// <summary>
    /// 엔터티를 활성화합니다.
    /// </summary>
    public void Enable()
    {
        Entity?.Enable();
    }

    /// <summary>
    /// 엔터티를 잠금합니다.
    /// </summary>
    /// <returns>엔터티 잠금 객체</returns>
    public EntityLock Lock()
    {
        // Throws NullReferenceException if the entity has not been initialized.
        return Entity!.Lock();
    }

    /// <summary>
    /// 엔터티를 TEntity로 암시적 변환합니다.
    /// </summary>
    /// <param name="instance">DDS 엔터티 프로바이더 인스턴스</param>
    public static implicit operator TEntity(DdsEntityProvider<TEntity> instance) => instance.Entity!;

    /// <summary>
    /// 엔터티를 InstanceHandle로 암시적 변환합니다.
    /// </summary>
    /// <param name="instance">DDS 엔터티 프로바이더 인스턴스</param>
    public static implicit operator InstanceHandle(DdsEntityProvider<TEntity> instance) => instance.Entity?.InstanceHandle ?? InstanceHandle.Nil;
    
    /// <summary>
    /// 엔터티를 Entity로 암시적 변환합니다.
    /// </summary>
    /// <param name="instance">DDS 엔터티 프로바이더 인스턴스</param>
    public static implicit operator Entity(DdsEntityProvider<TEntity> instance) => instance.Entity!;
}

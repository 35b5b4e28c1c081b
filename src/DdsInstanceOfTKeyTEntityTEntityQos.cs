using Rti.Dds.Core;
using System;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 엔티티를 관리하는 기본 인스턴스 클래스
/// </summary>
/// <typeparam name="TKey">키 타입</typeparam>
/// <typeparam name="TEntity">엔티티 타입</typeparam>
/// <typeparam name="TEntityQos">엔티티 QoS 타입</typeparam>
public abstract class DdsInstance<TKey, TEntity, TEntityQos>
    : DdsQosInstance<TKey, TEntityQos>,
        IDdsEntityInstance<TKey, TEntity>
    where TEntity : Entity
    where TEntityQos : IEquatable<TEntityQos>
{
    /// <summary>
    /// Same provider-backed pattern as DdsEntityInstance, repeated because this class derives from
    /// the QoS base instead.
    /// </summary>
    private DdsEntityProvider<TEntity> _entityProvider = new();

    /// <summary>
    /// 도메인 ID가 유효하지 않을 때 반환되는 값
    /// </summary>
    public const int InvalidDomainId = -1;

    /// <summary>
    /// 실제 DDS 엔티티 인스턴스
    /// </summary>
    public TEntity? Entity
    {
        get => _entityProvider.Entity;
        internal set => _entityProvider.Entity = value; // 필요한 경우에만 내부에서 이 값을 설정할 수 있도록 internal로 설정
    }

    public override bool IsInitialized => _entityProvider.IsInitialized;
    public bool Enabled => _entityProvider.Enabled;

    public void Enable()
    {
        _entityProvider.Enable();
    }

    public EntityLock Lock()
    {
        return _entityProvider.Lock();
    }

    /// <summary>
    /// 엔티티 인스턴스로 캐스팅 연산자
    /// </summary>
    public static implicit operator TEntity?(DdsInstance<TKey, TEntity, TEntityQos> instance)
    {
        return instance.Entity;
    }

    /// <summary>
    /// Returns InstanceHandle.Nil when no entity is attached.
    /// </summary>
    public static implicit operator InstanceHandle(DdsInstance<TKey, TEntity, TEntityQos> instance)
    {
        return instance.Entity?.InstanceHandle ?? InstanceHandle.Nil;
    }

    /// <summary>
    /// 인스턴스를 Entity로 암시적으로 변환
    /// </summary>
    /// <param name="instance">Entity 인스턴스</param>
    public static implicit operator Entity?(DdsInstance<TKey, TEntity, TEntityQos> instance)
    {
        return instance.Entity;
    }
}

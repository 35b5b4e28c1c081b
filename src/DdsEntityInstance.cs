using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 엔티티를 관리하는 인스턴스 기본 클래스
/// </summary>
/// <typeparam name="TKey">키 타입</typeparam>
/// <typeparam name="TEntity">엔티티 타입</typeparam>
public abstract class DdsEntityInstance<TKey, TEntity>
    : DdsInstance<TKey>,
        IDdsEntityInstance<TKey, TEntity>
    where TEntity : Entity
{
    /// <summary>
    /// Each instance owns its own provider; Entity, Enabled, Enable and Lock all go through it.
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
        // Setter is internal so only this assembly can attach or swap the wrapped entity.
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
    public static implicit operator TEntity?(DdsEntityInstance<TKey, TEntity> instance)
    {
        return instance.Entity;
    }

    /// <summary>
    /// An instance with no entity yet converts to InstanceHandle.Nil instead of throwing.
    /// </summary>
    public static implicit operator InstanceHandle(DdsEntityInstance<TKey, TEntity> instance)
    {
        return instance.Entity?.InstanceHandle ?? InstanceHandle.Nil;
    }

    /// <summary>
    /// 인스턴스를 Entity로 암시적으로 변환
    /// </summary>
    /// <param name="instance">Entity 인스턴스</param>
    public static implicit operator Entity?(DdsEntityInstance<TKey, TEntity> instance)
    {
        return instance.Entity;
    }
}

using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 인스턴스 인터페이스
/// </summary>
/// <typeparam name="TInstance">인스턴스 타입</typeparam>
/// <typeparam name="TKey">키 타입</typeparam>
/// <typeparam name="TEntity">엔티티(DataReader/DataWriter/Topic) 타입</typeparam>
/// <typeparam name="TEntityQos">엔티티 Qos 타입</typeparam>
public interface IDdsInstance<TInstance, out TKey, out TEntity, TEntityQos> : IDdsInstance<TInstance, TKey, TEntity>
    where TInstance : IDdsInstance<TInstance, TKey, TEntity, TEntityQos>
    where TEntity : Entity
    where TEntityQos : IEquatable<TEntityQos>
{
    /// <summary>
    /// DDS 엔티티 Qos 정책
    /// </summary>
    TEntityQos Qos { get; }
}

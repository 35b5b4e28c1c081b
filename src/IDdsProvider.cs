/*
 * Combines DDS instance interfaces from key, QoS and entity provider interfaces, with an equatable
 * QoS type and an entity type limited to DDS Entity subclasses.
 */
using System;
using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 제공자 표식 인터페이스
/// </summary>
public interface IDdsProvider { }

public interface IDdsInstance<out TKey> : IDdsInstance, IDDSKeyProvider<TKey> { }

public interface IDdsQosInstance<TKey, TEntityQos> : IDdsInstance<TKey>, IDdsQosProvider<TEntityQos>
    where TEntityQos : IEquatable<TEntityQos> { }

public interface IDdsEntityInstance<TKey, out TEntity> : IDdsInstance<TKey>, IDdsEntityProvider<TEntity>
    where TEntity : Entity { }

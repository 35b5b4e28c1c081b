/*
 * Wraps one typed DDS data reader for a topic key. The reader is either created through the
 * subscriber provider or, when the configuration asks for it, taken from an existing reader found
 * by lookup. Each constructor gets the entity, then builds Token, which pairs a removal token over
 * the provider's DataReaders collection with a cleanup action. A failure at either step drops the
 * entity before rethrowing. Created readers hold a reference on their topic that cleanup releases,
 * while looked-up readers are only forgotten, never disposed. Every DataAvailable* stream is cut
 * off through the shared _lifetime subject when DisposeContainedEntities runs.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Omg.Dds.Core;
using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net;

internal sealed class DataReaderInstance<T> : DdsInstance<TopicKey, DataReader<T>, DataReaderQos>, IDataReader
	where T : class, IEquatable<T>
{
	/// <summary>
	/// Source of the subscriber, domain id, subscriber name, DataReaders collection, reader factory
	/// and lookup used by every step below.
	/// </summary>
	private readonly ISubscriberProvider _provider;
	/// <summary>
	/// Topic this reader added itself to with AddReference. It stays null for looked-up readers, so
	/// cleanup only removes a reference this instance added.
	/// </summary>
	private ITopic? _referenceTopic;

	public override TopicKey Key { get; init; }

	public string Name => Key.TopicName;
	public string TypeName => Key.TypeName;

	public override DataReaderQos Qos
	{
		// Yields null while no entity is held, because of the null-forgiving operator.
		get => Entity?.Qos!;
		protected set
		{
			if (Entity == null)
			{
				throw new InvalidOperationException("DataReader Entity is null. Cannot set Qos.");
			}

			Entity.Qos = value;
		}
	}

	/// <summary>
	/// Exposes the held entity under its untyped base type; null after cleanup.
	/// </summary>
	public AnyDataReader Reader => Entity;

	internal DataReaderInstance(ISubscriberProvider provider, DataReaderConfiguration config)
	{
		_provider = provider;
		Key = config.TopicKey;
		Logger = DdsInstance.CreateLogger($"DataReader {config.TopicName}::{config.TypeName}");
		// This path may reuse an existing reader through lookup before creating one.
		InitializeDataReader(config);
	}

	internal DataReaderInstance(ISubscriberProvider provider, ITopic topic, DataReaderQos qos)
	{
		_provider = provider;
		Key = topic.Key;
		Logger = DdsInstance.CreateLogger($"DataReader {Key.TopicName}::{Key.TypeName}");
		// This path always creates a new reader on the given topic with the given QoS; no lookup
		// is tried.
		InitializeDataReader(topic, qos);
	}

	private void WriteLogMessage(int domainId, string subscriberName, string topicName, string typeName,
		string action)
	{
		var message = $"[Domain: {domainId} Subscriber: {subscriberName} DATAREADER => {topicName}::{typeName}] {action}";
		WriteLog(message, LogLevel.Information);
	}

	private void InitializeDataReader(ITopic topic, DataReaderQos qos)
	{
		CreateNewDataReader(topic, qos);

		// Catches a creation call that returned null without throwing.
		if (Entity == null)
		{
			throw new DdsException($"Failed to initialize DataReader {topic.Name}: Entity is null");
		}

		try
		{
			// Token is built only after an entity exists, so a failure here has a live entity to
			// release.
			InitializeDisposable(_provider.DomainId, topic.Name, topic.TypeName);
		}
		catch
		{
			// 엔터티 생성 후 Token 구성이 실패하면 orphan 엔터티가 남지 않도록 정리한다.
			// 조회한 엔터티는 소유하지 않으므로 dispose 하지 않고 null 로만 해제한다.
			if (!IsLookupEntity)
			{
				// Only an entity this instance created is disposed; a looked-up one belongs
				// elsewhere.
				DisposeEntityOnFailure();
			}

			// Cleared in both cases so no half-initialized reader stays reachable.
			Entity = null;
			throw;
		}
	}

	private void InitializeDataReader(DataReaderConfiguration config)
	{
		// Lookup runs only when UseLookupEntity is set; a miss falls through to creation.
		if (!TryLookupExistingDataReader(config))
		{
			CreateNewDataReader(config);
		}

		if (Entity == null)
		{
			throw new DdsException($"Failed to initialize DataReader {config.TopicName}: Entity is null");
		}

		try
		{
			InitializeDisposable(_provider.DomainId, config.TopicName, config.TypeName);
		}
		catch
		{
			// 엔터티 생성 후 Token 구성이 실패하면 orphan 엔터티가 남지 않도록 정리한다.
			// 조회한 엔터티는 소유하지 않으므로 dispose 하지 않고 null 로만 해제한다.
			if (!IsLookupEntity)
			{
				DisposeEntityOnFailure();
			}

			Entity = null;
			throw;
		}
	}

	private void InitializeDisposable(int domainId, string topicName, string typeName)
	{
		var subscriberName = _provider.SubscriberName;

		// Built first; if DataReaders is null this throws before the cleanup action exists, and
		// the caller's catch releases the entity.
		var removalToken = CreateDictionaryRemovalToken();
		var cleanupToken = CreateCleanupDisposable(domainId, subscriberName, topicName, typeName);

		Token = new CompositeDisposable(removalToken, cleanupToken);
	}

	private IDisposable CreateCleanupDisposable(int domainId, string subscriberName, string topicName, string typeName)
	{
		// The names captured here are the ones from initialization. Errors are logged and
		// swallowed, and finally always clears Entity, so a second run returns early in
		// CleanupEntity.
		return Disposable.Create(() =>
		{
			try
			{
				CleanupEntity(domainId, subscriberName, topicName, typeName);
			}
			catch (Exception e)
			{
				WriteExceptionLog($"Caught during DataReader cleanup: {e.Message}", e);
			}
			finally
			{
				Entity = null;
			}
		});
	}

	private void CleanupEntity(int domainId, string subscriberName, string topicName, string typeName)
	{
		// Already cleared, for example by an earlier cleanup or a failed initialization.
		if (Entity == null)
		{
			return;
		}

		if (!IsLookupEntity)
		{
			WriteLogMessage(domainId, subscriberName, topicName, typeName, "Disposing");
			// The topic reference is dropped before Entity.Dispose, so the topic stops counting a
			// reader that is being torn down.
			_referenceTopic?.RemoveReference(this);
			_referenceTopic = null;
			Entity.Dispose();
			WriteLogMessage(domainId, subscriberName, topicName, typeName, "Disposed successfully");
		}
		else
		{
			WriteLogMessage(domainId, subscriberName, topicName, typeName, "Release Lookup Reference");
		}
	}

	private DictionaryRemovalToken<TopicKey, IDataReader> CreateDictionaryRemovalToken() =>
		new(_provider.DataReaders ?? throw new InvalidOperationException("Provider DataReaders is null"), Key);

	private bool TryLookupExistingDataReader(DataReaderConfiguration config)
	{
		if (!config.UseLookupEntity)
		{
			return false;
		}

		Entity = _provider.LookupDataReader<T>(config.TopicKey);

		if (Entity != null)
		{
			// A found reader whose topic type name differs from the configured one is rejected
			// with DdsException before IsLookupEntity is set.
			if (Entity.TopicDescription.TypeName != config.TypeName)
			{
				throw new DdsException(
					$"Type mismatch for DataReader {config.TopicName}. " +
					$"Expected: {config.TypeName}, Found: {Entity.TopicDescription.TypeName}");
			}

			// Marks the entity as borrowed, so the cleanup and failure paths release it without
			// disposing it.
			IsLookupEntity = true;
			WriteLogMessage(_provider.DomainId, _provider.SubscriberName, config.TopicName, config.TypeName,
				"Lookup Created");
			return true;
		}

		return false;
	}

	private void CreateNewDataReader(ITopic topic, DataReaderQos qos)
	{
		if (_provider.Subscriber == null)
		{
			throw new InvalidOperationException("Subscriber is not initialized");
		}

		try
		{
			Entity = _provider.CreateDataReader<T>(topic.Topic, qos);
			IsLookupEntity = false;

			_referenceTopic = topic;
			// AddReference runs only after creation succeeded; if it throws, the catch below
			// disposes the new reader.
			_referenceTopic?.AddReference(this);

			WriteLogMessage(_provider.DomainId, _provider.SubscriberName, topic.Name, topic.TypeName, "Created");
		}
		catch (Exception e)
		{
			// Releases any topic reference and the half-built reader, then wraps the original
			// exception so the caller sees which topic and type failed.
			DisposeEntityOnFailure();
			throw new DdsException($"Failed to create DataReader {topic.Name}::{topic.TypeName}", e);
		}
	}

	private void CreateNewDataReader(DataReaderConfiguration config)
	{
		if (_provider.Subscriber == null)
		{
			throw new InvalidOperationException("Subscriber is not initialized");
		}

		try
		{
			Entity = _provider.CreateDataReader<T>(config.TopicKey, config.Qos);

			// The topic is fetched from the provider by key after the reader exists; a null result
			// leaves the reader without a topic reference.
			_referenceTopic = _provider.GetTopic<T>(config.TopicKey);

			_referenceTopic?.AddReference(this);
			IsLookupEntity = false;

			WriteLogMessage(_provider.DomainId, _provider.SubscriberName, config.TopicName, config.TypeName, "Created");
		}
		catch (Exception e)
		{
			DisposeEntityOnFailure();
			throw new DdsException($"Failed to create DataReader {config.TopicName}::{config.TypeName}", e);
		}
	}

	private void DisposeEntityOnFailure()
	{
		try
		{
			// Exceptions from either call are swallowed. The finally block still clears both
			// fields, even if Dispose throws.
			_referenceTopic?.RemoveReference(this);
			Entity?.Dispose();
		}
		catch
		{
			// ignore
		}
		finally
		{
			Entity = null;
			_referenceTopic = null;
		}
	}

	protected override DataReaderQos GetEntityQos(string profile)
	{
		// The QoS for a profile is resolved from the topic name, not the type name.
		return QosResolver.GetDataReaderQos(Key.TopicName, profile);
	}

	// ============ Data Available Extensions ============

	public IObservable<TSample> DataAvailable<TSample>(ReadCondition? condition = null, bool isNewSample = true,
		CancellationToken token = default)
		where TSample : class, IEquatable<TSample>, new()
	{
		// 이미 dispose 됐으면 구독 시 ObjectDisposedException 대신 빈 시퀀스를 반환
		if (IsDisposed)
		{
			// A disposed instance hands out a sequence that completes at once without items.
			return Observable.Empty<TSample>();
		}

		return DataReaderEventExtensions.DataAvailable<TSample>(this, isNewSample: isNewSample, condition: condition,
				token: token)
			.TakeUntil(_lifetime);
	}

	/// <summary>
	/// Same as DataAvailable, with samples gathered over bufferTime by the extension before
	/// delivery.
	/// </summary>
	public IObservable<TSample> DataAvailableBuffered<TSample>(TimeSpan bufferTime, ReadCondition? condition = null,
		bool isNewSample = true, CancellationToken token = default)
		where TSample : class, IEquatable<TSample>, new()
	{
		// 이미 dispose 됐으면 구독 시 ObjectDisposedException 대신 빈 시퀀스를 반환
		if (IsDisposed)
		{
			return Observable.Empty<TSample>();
		}

		return DataReaderEventExtensions.DataAvailableBuffered<TSample>(this, bufferTime, isNewSample: isNewSample,
				condition: condition, token: token)
			.TakeUntil(_lifetime);
	}

	/// <summary>
	/// Same as DataAvailable, with delivery rate-limited by throttleTime in the extension.
	/// </summary>
	public IObservable<TSample> DataAvailableThrottled<TSample>(TimeSpan throttleTime, ReadCondition? condition = null,
		bool isNewSample = true, CancellationToken token = default)
		where TSample : class, IEquatable<TSample>, new()
	{
		// 이미 dispose 됐으면 구독 시 ObjectDisposedException 대신 빈 시퀀스를 반환
		if (IsDisposed)
		{
			return Observable.Empty<TSample>();
		}

		return DataReaderEventExtensions.DataAvailableThrottled<TSample>(this, throttleTime, isNewSample: isNewSample,
				condition: condition, token: token)
			.TakeUntil(_lifetime);
	}

	/// <summary>
	/// Combines buffering over bufferTime with throttling by throttleTime, bounded by the same
	/// _lifetime.
	/// </summary>
	public IObservable<TSample> DataAvailableBufferedAndThrottled<TSample>(TimeSpan bufferTime, TimeSpan throttleTime,
		ReadCondition? condition = null, bool isNewSample = true, CancellationToken token = default)
		where TSample : class, IEquatable<TSample>, new()
	{
		// 이미 dispose 됐으면 구독 시 ObjectDisposedException 대신 빈 시퀀스를 반환
		if (IsDisposed)
		{
			return Observable.Empty<TSample>();
		}

		return DataReaderEventExtensions.DataAvailableBufferedAndThrottled<TSample>(this, bufferTime, throttleTime,
				isNewSample: isNewSample, condition: condition, token: token)
			.TakeUntil(_lifetime);
	}

	/// <summary>
	/// One subject shared by every stream returned from the DataAvailable* methods; a single signal
	/// ends them all.
	/// </summary>
	private readonly Subject<Unit> _lifetime = new();

	protected override void DisposeContainedEntities()
	{
		// DataAvailable* 스트림에 붙어 있는 TakeUntil(_lifetime) 을 끊기 위해 여기서 스트림을 완료시킨다.
		// 완료 중 예외가 나더라도 DisposeContainedEntities 가 던지지 않도록 전체를 try/catch 로 감싼다.
		try
		{
			// OnNext is what makes TakeUntil complete its stream. In System.Reactive, completion
			// of the other sequence alone does not stop TakeUntil, so the value is sent before
			// OnCompleted.
			_lifetime.OnNext(Unit.Default);
			_lifetime.OnCompleted();
		}
		catch (Exception e)
		{
			// Logged rather than thrown, so the rest of disposal is not interrupted by a stream
			// error.
			WriteExceptionLog($"Caught while completing DataReader streams: {e.Message}", e);
		}
	}
}

using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using Omg.Dds.Subscription;
using Rti.Dds.Core.Status;
using Rti.Dds.Subscription;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace ElviLor.Enc.Net;

public static class DataReaderEventExtensions
{
    private static readonly ILogger Logger = DefaultLoggerFactory.CreateLogger("DataReaderEvent");

    public static T Clone<T>(this T source) where T : class, new()
    {
        // Cloning uses the runtime type of source, so a derived instance is recreated as that
        // derived type rather than as T.
        return (T)InstanceFactory.CreateInstance<T>(source.GetType(), source);
    }

    public static IObservable<(AnyDataReader, SubscriptionMatchedStatus)> SubscriptionMatched(this IDataReader reader)
    {
        // Each subscription attaches its own handler and removes it on dispose. Nothing is
        // attached until someone subscribes. The Reader value is assumed non-null here.
        return DDSEventExtensions.CreateEventObservable<AnyDataReader, SubscriptionMatchedStatus, SubscriptionMatchedEventHandler>(
            reader.Reader!,
            h => new SubscriptionMatchedEventHandler(h),
            (r, h) => r.SubscriptionMatched += h,
            (r, h) => r.SubscriptionMatched -= h
        );
    }

    public static IObservable<(AnyDataReader, RequestedDeadlineMissedStatus)> RequestedDeadlineMissed(this IDataReader reader)
    {
        return DDSEventExtensions.CreateEventObservable<AnyDataReader, RequestedDeadlineMissedStatus, RequestedDeadlineMissedEventHandler>(
            reader.Reader!,
            h => new RequestedDeadlineMissedEventHandler(h),
            (r, h) => r.RequestedDeadlineMissed += h,
            (r, h) => r.RequestedDeadlineMissed -= h
        );
    }

    public static IObservable<(AnyDataReader, RequestedIncompatibleQosStatus)> RequestedIncompatibleQos(this IDataReader reader)
    {
        return DDSEventExtensions.CreateEventObservable<AnyDataReader, RequestedIncompatibleQosStatus, RequestedIncompatibleQosEventHandler>(
            reader.Reader!,
            h => new RequestedIncompatibleQosEventHandler(h),
            (r, h) => r.RequestedIncompatibleQos += h,
            (r, h) => r.RequestedIncompatibleQos -= h
        );
    }

    public static IObservable<(AnyDataReader, SampleLostStatus)> SampleLost(this IDataReader reader)
    {
        return DDSEventExtensions.CreateEventObservable<AnyDataReader, SampleLostStatus, SampleLostEventHandler>(
            reader.Reader!,
            h => new SampleLostEventHandler(h),
            (r, h) => r.SampleLost += h,
            (r, h) => r.SampleLost -= h
        );
    }

    public static IObservable<(AnyDataReader, SampleRejectedStatus)> SampleRejected(this IDataReader reader)
    {
        return DDSEventExtensions.CreateEventObservable<AnyDataReader, SampleRejectedStatus, SampleRejectedEventHandler>(
            reader.Reader!,
            h => new SampleRejectedEventHandler(h),
            (r, h) => r.SampleRejected += h,
            (r, h) => r.SampleRejected -= h
        );
    }

    public static QueryCondition? CreateQueryCondition(this IDataReader reader, string expression, DataState state, params string[] parameters)
    {
        // Returns null when the wrapper holds no underlying reader. Parameters fill the
        // expression's placeholders in order.
        return reader.Reader?.CreateQueryCondition(new(expression, parameters), state);
    }

    public static QueryCondition? CreateQueryCondition(this IDataReader reader, string expression, DataState state, IEnumerable<string> parameters)
    {
        return reader.Reader?.CreateQueryCondition(new(expression, parameters), state);
    }

    public static QueryCondition? CreateQueryCondition(this IDataReader reader, string expression, params string[] parameters)
    {
        // When no state is given, the query matches samples in any sample, view and instance
        // state.
        return reader.CreateQueryCondition(expression, DataState.Any, parameters);
    }

    public static ReadCondition? CreateReadCondition(this IDataReader reader, DataState state)
    {
        return reader.Reader?.CreateReadCondition(state);
    }

    public static ReadCondition? CreateReadCondition(this IDataReader reader,
        SampleState sampleState = SampleState.Any,
        ViewState viewState = ViewState.Any,
        InstanceState instanceState = InstanceState.Any)
    {
        // Each omitted state defaults to Any, so calling this with no arguments gives a condition
        // that matches every sample.
        return reader.CreateReadCondition(DataState.With(sampleState, viewState, instanceState));
    }

    #region private method

    /// <summary>
    /// 동등 비교 가능한 타입인지 확인
    /// </summary>
    private static bool IsEquatableType(this object sample)
    {
        // This is true only when the runtime type implements IEquatable of itself. Samples whose
        // type does not are dropped without a log entry, both in ProcessSample and in ProcessClonedSample.
        return typeof(IEquatable<>).MakeGenericType(sample.GetType()).IsAssignableFrom(sample.GetType());
    }

    private static void ProcessSample<TSample>(TSample? sample, IObserver<TSample> observer, IChannel? channel)
        where TSample : class
    {
        // The observer is notified before the pipeline. If OnNext throws, this sample never
        // reaches the channel, and the rest of the batch is abandoned through the outer catch.
        if (sample == null || !sample.IsEquatableType()) return;

        observer.OnNext(sample);

        if (channel != null)
        {
            channel.Pipeline?.FireChannelRead(sample);
        }
    }

    private static TSample? ProcessClonedSample<TSample>(TSample? sample, bool isNewSample)
        where TSample : class, new()
    {
        if (sample == null || !sample.IsEquatableType()) return default;
        // With isNewSample false, the original sample is returned without copying. With true, a
        // failed clone gives null, the sample is logged and skipped, and the rest of the batch
        // continues.
        if (!isNewSample) return sample;

        var cloned = sample.Clone();
        if (cloned == null)
        {
            Logger.Write(LogLevel.Warning, "DataReaderEvent", $"Sample clone failed for {sample.GetType().Name}; sample dropped", null, null);
        }

        return cloned;
    }

    #endregion

    /// <summary>
    /// DDS 데이터 수신 이벤트를 Rx Observable로 변환합니다
    /// </summary>
    /// <param name="reader">DDS Data Reader</param>
    /// <param name="transport">메시지 전송에 사용할 트랜스포트</param>
    /// <param name="isNewSample">메시지 복제 (true: 복제, false: 원본 사용)</param>
    /// <param name="maxSamples">최대 샘플 수 (-1: 제한 없음)</param>
    /// <param name="condition">읽기 조건</param>
    /// <param name="token">취소 토큰</param>
    /// <returns>발행된 데이터 객체 Observable</returns>
    public static IObservable<object> DataAvailable(this IDataReader reader, ITransport? transport = null, bool isNewSample = true, int maxSamples = -1, ReadCondition? condition = null, CancellationToken token = default)
    {
        var anyReader = reader.Reader;
        // With no underlying reader, the result completes immediately and no handler is ever
        // attached.
        if (anyReader == null) return Observable.Empty<object>();

        return Observable.Create<object>(observer =>
        {
            // DataAvailable 이벤트 핸들러
            DataAvailableEventHandler dataAvailableHandler = r =>
            {
                try
                {
                    // The token is checked once per callback, before reading. Cancelling does not
                    // detach the handler. It only makes later callbacks return without taking, so
                    // samples stay in the reader cache until the subscription is disposed.
                    if (token.IsCancellationRequested) return;

                    // 동적 셀렉터 생성
                    var selector = r.SelectUntyped();

                    // ReadCondition 이 설정된 경우, 조건 적용
                    if (condition != null)
                    {
                        selector = selector.WithCondition(condition);
                    }

                    // maxSamples 제한이 있으면 적용
                    if (maxSamples != -1)
                    {
                        selector = selector.WithMaxSamples(maxSamples);
                    }

                    // 데이터 읽기
                    using var samples = (LoanedSamples<object>)selector.Take();

                    foreach (var sample in samples.ValidData())
                    {
                        if (sample == null) continue;

                        // 메시지 클론 처리
                        var messageObject = ProcessClonedSample(sample, isNewSample);

                        if (messageObject != null)
                        {
                            // 채널 가져오기
                            var channel = transport?.Channel;

                            // 채널 및 Observer 에 객체 전달
                            ProcessSample(messageObject, observer, channel);
                        }
                    }

                    // 파이프라인 완료 통지
                    transport?.Channel?.Pipeline?.FireChannelReadComplete();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { /* 정상 취소 */ }
                catch (Exception ex)
                {
                    // 이벤트 핸들러에서 예외가 전파되면
                    // DDS 내부 상태가 불안정해질 수 있으므로 ThreadPool 위임 + 예외 격리.
                    Logger.Error("DataReaderEvent", "Data Reader DataAvailable Exception", ex, null, ("Exception", ex.Message));

                    // OnError is moved to the thread pool so the DDS callback thread returns at
                    // once and never runs subscriber error code. A subscriber that throws from
                    // OnError is only traced.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            observer.OnError(ex);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError($"[DdsReader] OnError 구독자 예외: {e}");
                        }
                    });
                }
            };

            anyReader.DataAvailable += dataAvailableHandler;

            // IDisposable 반환을 위해 예외 격리 — 핸들러 제거 실패가 구독자의 dispose 체인을 끊지 않도록.
            return Disposable.Create(() =>
            {
                // Removing the handler may fail if the reader is already gone. Swallowing the
                // exception keeps the subscriber's dispose chain intact.
                try { anyReader.DataAvailable -= dataAvailableHandler; } catch { /* reader 이미 해제됨 */ }
            });
        });
    }

    /// <summary>
    /// DDS 데이터 수신 이벤트를 Rx Observable로 변환합니다
    /// </summary>
    /// <typeparam name="T">수신 데이터 타입</typeparam>
    /// <param name="reader">DDS Data Reader</param>
    /// <param name="transport">메시지 전송에 사용할 트랜스포트</param>
    /// <param name="isNewSample">메시지 복제 (true: 복제, false: 원본 사용)</param>
    /// <param name="condition">읽기 조건</param>
    /// <param name="token">취소 토큰</param>
    /// <returns>발행된 데이터 객체 Observable</returns>
    public static IObservable<T> DataAvailable<T>(this IDataReader reader, ITransport? transport = null, bool isNewSample = true, ReadCondition? condition = null, CancellationToken token = default)
        where T : class, IEquatable<T>, new()
    {
        var anyReader = reader.Reader;

        // 지정된 타입으로 캐스팅
        var typedReader = anyReader as DataReader<T>;
        // A reader that is not a DataReader of T, or a null reader, yields an observable that
        // completes immediately without emitting anything.
        if (typedReader == null) return Observable.Empty<T>();

        return Observable.Create<T>(observer =>
        {
            // DataAvailable 이벤트 핸들러
            DataAvailableEventHandler dataAvailableHandler = r =>
            {
                try
                {
                    if (token.IsCancellationRequested) return;

                    // ── 1. 선언 타입별 Loan Buffer 데이터 읽기 ──
                    var selector = typedReader.Select();

                    // ReadCondition 이 설정된 경우, 조건 적용
                    if (condition != null)
                    {
                        selector = selector.WithCondition(condition);
                    }

                    // 데이터 읽기
                    using var samples = selector.Take();

                    // In this typed path, T already implements IEquatable of T, so the equatable
                    // check in the helpers only drops samples whose runtime type is derived and
                    // lacks its own implementation.
                    foreach (T? sample in samples.ValidData())
                    {
                        if (sample == null) continue;

                        // 메시지 클론 처리
                        var messageObject = ProcessClonedSample(sample, isNewSample);

                        if (messageObject != null)
                        {
                            // 채널 가져오기
                            var channel = transport?.Channel;

                            // 채널 및 Observer 에 객체 전달
                            ProcessSample(messageObject, observer, channel);
                        }
                    }

                    // 파이프라인 완료 통지
                    transport?.Channel?.Pipeline?.FireChannelReadComplete();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // 정상 취소: 무시
                }
                catch (Exception ex)
                {
                    // 핸들러에서 예외가 전파되면 DDS 내부 상태가 불안정해질 수 있으므로 격리
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            observer.OnError(ex);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError($"[DdsReader] OnError 구독자 예외: {e}");
                        }
                    });
                }
            };

            typedReader.DataAvailable += dataAvailableHandler;

            // IDisposable 반환을 위해 예외 격리
            return Disposable.Create(() =>
            {
                try { typedReader.DataAvailable -= dataAvailableHandler; } catch { /* reader 이미 해제됨 */ }
            });
        });
    }

    /// <summary>
    /// DDS 데이터 수신 이벤트를 Rx Observable 로 변환하고, 일정 주기동안 데이터를 묶어서(Buffer) 한번에 발행합니다.
    /// </summary>
    /// <remarks>
    /// <para>수신되는 데이터가 <c>bufferTime</c> 내에 다수일 경우, 이를 별도의 순차 처리가 아닌 하나의 리스트로 묶습니다. </para>
    /// <para>버퍼링이 끝나면(Timespan 경과 시점, 또는 완료 시점), 데이터가 하나라도 존재할 때만 개별 요소로 분해하여 순차적으로 방출합니다.</para>
    /// <para>데이터가 없는 빈 리스트는 발행하지 않습니다.</para>
    /// <para>이를 통해 성능 저하 없이 데이터 유실을 방지합니다.</para>
    /// </remarks>
    /// <typeparam name="T">수신 데이터 타입</typeparam>
    /// <param name="reader">DDS Data Reader</param>
    /// <param name="bufferTime">데이터를 수집하는 시간 간격(예: 100ms)</param>
    /// <param name="transport">메시지 전송에 사용할 트랜스포트</param>
    /// <param name="isNewSample">사용되지 않음 (메시지는 항상 복제됩니다)</param>
    /// <param name="condition">읽기 조건</param>
    /// <param name="token">취소 토큰</param>
    /// <returns>발행된 데이터 객체 Observable</returns>
    public static IObservable<T> DataAvailableBuffered<T>(this IDataReader reader, TimeSpan bufferTime, ITransport? transport = null, bool isNewSample = true, ReadCondition? condition = null, CancellationToken token = default)
        where T : class, IEquatable<T>, new()
    {
        // .DataAvailable()을 통해 기본 이벤트(handler, token, anyReader 검증)를 재사용합니다.
        // .Buffer(bufferTime): 일정 시간(bufferTime) 동안 이벤트를 모아 리스트(IList<T>)로 반환하여 일괄 처리를 용이하게 합니다.
        // .Where(list => list.Any()): 대기 시간 동안 데이터가 0개인 '빈 리스트'를 필터링합니다.
        //   이 과정을 통해 시스템 자원 낭비를 방지하고, 하위 구독자에게 불필요한 노이즈(빈 값 전달)를 주지 않습니다.
        // .SelectMany(buffer => buffer): 순수하게 유효한 데이터가 존재하는 리스트(IList<T>)의 개별 요소(T)로 분해하여 순차적으로 발행합니다.
        return reader.DataAvailable<T>(transport, true, condition, token)
            .Buffer(bufferTime)
            .Where(buffer => buffer.Any())
            .SelectMany(buffer => buffer);
    }

    /// <summary>
    /// DDS 데이터 수신 이벤트를 Rx Observable 로 변환하고, 일정 시간 동안 새 이벤트가 없을 때 마지막 이벤트만 발행합니다.
    /// </summary>
    /// <remarks>
    /// <para>동일한 데이터가 대량 수신되어 리소스 낭비가 발생하는 경우에 적합합니다.</para>
    /// <para>UDP 프로토콜의 특성상 네트워크 지연이 발생하면, 패킷의 도착 순서가 보장되지 않을 수 있음을 유의해야 합니다. </para>
    /// </remarks>
    /// <typeparam name="T">수신 데이터 타입</typeparam>
    /// <param name="reader">DDS Data Reader</param>
    /// <param name="throttleTime">새 이벤트가 없어야 하는 대기 시간(예: 100ms)</param>
    /// <param name="transport">메시지 전송에 사용할 트랜스포트</param>
    /// <param name="isNewSample">사용되지 않음 (메시지는 항상 복제됩니다)</param>
    /// <param name="condition">읽기 조건</param>
    /// <param name="token">취소 토큰</param>
    /// <returns>발행된 데이터 객체 Observable</returns>
    public static IObservable<T> DataAvailableThrottled<T>(this IDataReader reader, TimeSpan throttleTime, ITransport? transport = null, bool isNewSample = true, ReadCondition? condition = null, CancellationToken token = default)
        where T : class, IEquatable<T>, new()
    {
        // Always clones, as the buffered variant does. An item is emitted only
        // after throttleTime passes with no newer item. A stream that keeps arriving faster than
        // throttleTime emits nothing until it pauses.
        return reader.DataAvailable<T>(transport, true, condition, token).Throttle(throttleTime);
    }

    /// <summary>
    /// DDS 데이터 수신 이벤트를 일정 주기동안 묶어서(Buffer) 개별 요소로 방출한 뒤, 일정 시간 동안 새 요소가 없을 때 마지막 요소만 발행합니다.
    /// </summary>
    /// <remarks>
    /// <para>이는 높은 프로세서 로드를 감소시킬 수 있습니다.</para>
    /// <para>초단위로 대량 데이터가 발행될 경우, 다른 로직 차단을 방지할 수 있도록 권장됩니다. </para>
    /// </remarks>
    /// <typeparam name="T">수신 데이터 타입</typeparam>
    /// <param name="reader">DDS Data Reader</param>
    /// <param name="bufferTime">데이터를 수집하는 시간 간격(예: 100ms)</param>
    /// <param name="throttleTime">새 요소가 없어야 하는 대기 시간(예: 100ms)</param>
    /// <param name="transport">메시지 전송에 사용할 트랜스포트</param>
    /// <param name="isNewSample">사용되지 않음 (메시지는 항상 복제됩니다)</param>
    /// <param name="condition">읽기 조건</param>
    /// <param name="token">취소 토큰</param>
    /// <returns>발행된 데이터 객체 Observable</returns>
    public static IObservable<T> DataAvailableBufferedAndThrottled<T>(this IDataReader reader, TimeSpan bufferTime, TimeSpan throttleTime, ITransport? transport = null, bool isNewSample = true, ReadCondition? condition = null, CancellationToken token = default)
        where T : class, IEquatable<T>, new()
    {
        // Items of a flushed buffer arrive back to back, so the throttle keeps at most the last
        // one of each batch. For example, with bufferTime 100 ms and throttleTime 50 ms, a batch
        // of five yields only its fifth item, 50 ms after the flush, provided the next non-empty
        // flush comes later than that.
        return reader.DataAvailableBuffered<T>(bufferTime, transport, isNewSample, condition, token).Throttle(throttleTime);
    }
}

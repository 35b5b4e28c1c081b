using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// Untyped DataReader를 위한 이벤트 확장 메서드
    /// </summary>
    public static class UntypedDataReaderEventExtensions
    {
        /// <summary>
        /// Untyped DataReader의 DataAvailable 이벤트를 Reactive Extensions로 발행
        /// </summary>
        /// <param name="reader">원본 DataReader</param>
        /// <param name="isNewSample">새로운 샘플인지 여부</param>
        /// <param name="condition">Condition 적용 (null이면 적용 안함)</param>
        public static IObservable<object> DataAvailable(
            this IDataReader reader,
            bool isNewSample = true,
            ReadCondition? condition = null,
            CancellationToken token = default)
        {
            // A reader with no native instance yields a stream that completes at once instead of
            // throwing.
            if (reader.Reader == null)
            {
                return Observable.Empty<object>();
            }

            return Observable.Create<object>(observer =>
            {
                // void 반환 DataAvailable 핸들러 — DDS 콜백 스레드에서 동기 호출된다.
                DataAvailableEventHandler dataAvailableHandler = sender =>
                {
                    try
                    {
                        // After cancellation, the samples are left in the reader without being
                        // taken, and no OnNext is sent.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Take removes the samples from the reader cache, so two subscriptions on
                        // one reader compete for the same samples.
                        var selector = (condition == null) ? sender.SelectUntyped() : sender.SelectUntyped().WithCondition(condition);

                        // Disposing the loan returns the buffers, so any object that escapes the
                        // loop without a clone may refer to loaned memory.
                        using (var samples = (LoanedSamples<object>)selector.Take())
                        {
                            foreach (var data in samples.ValidData())
                            {
                                if (data is null)
                                {
                                    continue;
                                }
                                // inline Clone to avoid .OfType<ICloneable>()
                                object? value = isNewSample && data is ICloneable cloneable ? cloneable.Clone() : data;

                                if (value is not null)
                                {
                                    observer.OnNext(value);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // 취소 요청은 에러가 아니므로 무시
                    }
                    catch (Exception ex)
                    {
                        // void 핸들러에서 던진 예외는 호출자까지 전파되지 않는다.
                        // observer.OnError를 DDS 콜백 스레드에서 직접 호출하지 않도록 스레드풀로 넘긴다.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { observer.OnError(ex); }
                            catch (Exception handlerEx) { Trace.TraceError($"[DdsReader] OnError 구독자 예외: {handlerEx}"); }
                        });
                    }
                };

                // The reader is checked again when the subscription is made, because Reader may
                // have become null after the first check.
                var nativeReader = reader.Reader;
                if (nativeReader == null)
                {
                    observer.OnCompleted();
                    return Disposable.Empty;
                }

                // The handler runs on the DDS callback thread, so OnNext is called on that thread.
                nativeReader.DataAvailable += dataAvailableHandler;

                return Disposable.Create(() =>
                {
                    try
                    {
                        nativeReader.DataAvailable -= dataAvailableHandler;
                    }
                    catch (Exception)
                    {
                        // 이벤트 구독 해제 실패는 무시
                    }
                });
            });
        }
    }
}

/*
 * Turns a reader's DataAvailable event into an observable of untyped samples. Each event takes the
 * available samples, optionally filtered by a ReadCondition, and pushes every valid non-null
 * sample to the observer, cloning it first when requested.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using ElviLor.Enc.Net;
using Rti.Dds.Subscription;
using TypeCode = Rti.DataTypeSerialization.Meta.TypeCode;

namespace ElviLor.Enc.Net.Extensions;
public static class UntypedDataReaderEventExtensions
{
    /// <summary>
    /// 创建数据可用的观察者
    /// </summary>
    public static IObservable<object> DataAvailable(this IDataReader reader, bool isNewSample = true, ReadCondition condition = default, CancellationToken token = default)
    {
        // A reader whose Reader is null gives an empty observable, so no handler is ever attached.
        if (reader.Reader != null)
        {
            return Observable.Create<object>(observer =>
            {
                // 创建并注册数据可用事件处理器
                DataAvailableEventHandler handler = sender =>
                {
                    try
                    {
                        // 检查取消请求
                        if (token.IsCancellationRequested) return;
                        var selector = sender.SelectUntyped();
                        if (condition is not null)
                        {
                            selector = selector.WithCondition(condition);
                        }

                        // Take removes the samples from the reader's cache, and disposing the
                        // loaned collection returns the loan, so the samples must not be used
                        // after this block.
                        using var samples = (LoanedSamples<object>)selector.Take();


                        // 通知观察者
                        foreach (var sample in samples.ValidData())
                        {
                            if (sample != null)
                            {
                                // With isNewSample set, ICloneable samples are copied so they stay
                                // usable after the loan is returned; samples that are not
                                // ICloneable are passed on as they are.
                                var result = isNewSample ? sample is ICloneable cloneable ? cloneable.Clone() : sample : sample;
                                if (result != null)
                                    observer.OnNext(result);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // 取消操作是正常的，不需要传递给观察者
                    }
                    catch (Exception ex)
                    {
                        // Any other exception ends the sequence with an error for this observer,
                        // while the handler stays attached until disposal.
                        observer.OnError(ex);
                    }
                };

                reader.Reader.DataAvailable += handler;
                // 返回清理资源用于资源清理
                return Disposable.Create(() =>
                {
                    reader.Reader.DataAvailable -= handler;
                });
            });
        }
        else
        {
            return Observable.Empty<object>();
        }
    }



}

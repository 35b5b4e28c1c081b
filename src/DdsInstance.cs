/*
 * Gives DDS wrappers one-time disposal, an optional disposable token and switchable logging.
 * Dispose() and the finalizer both go through Dispose(bool), and an atomic flag lets only the
 * first call run. Only the explicit Dispose() path releases contained entities and then the token.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 인스턴스의 기본 추상 클래스
/// </summary>
public abstract class DdsInstance : IDdsInstance
{
    /// <summary>
    /// 0 means live and 1 means disposed; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    private int isDisposed = 0;
    private IDisposable? _token;
    public abstract bool IsInitialized { get; }

    protected abstract void DisposeContainedEntities();
    /// <summary>
    /// 리소스 해제 여부
    /// </summary>
    protected bool IsDisposed => Volatile.Read(ref isDisposed) != 0;

    protected IDisposable? Token
    {
        get => _token;
        set
        {
            if (!ReferenceEquals(_token, value))
            {
                _token = value;
            }
        }
    }

    public bool IsLookupEntity { get; protected set; }

    ~DdsInstance()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public bool IsLogging { get; protected set; } = true;

    /// <summary>
    /// 로거 인스턴스
    /// </summary>
    protected ILogger? Logger { get; init; }

    /// <summary>
    /// 로거 생성
    /// </summary>
    protected static ILogger? CreateLogger(string categoryName)
    {
        return DefaultLoggerFactory.CreateLogger(categoryName);
    }

    /// <summary>
    /// 로그 작성
    /// </summary>
    protected void WriteLog(string message, LogLevel level = LogLevel.Information)
    {
        // IsLogging starts true and only subclasses can change it; a null Logger also writes
        // nothing.
        if (this.IsLogging)
        {
            Logger?.Write(level, "DDS", message);
        }
    }

    /// <summary>
    /// 예외 로그 작성
    /// </summary>
    protected void WriteExceptionLog(string message, Exception exception)
    {
        if (this.IsLogging)
        {
            Logger?.Write(LogLevel.Error, "DDS", message, exception);
        }
    }

    /// <summary>
    /// Dispose 패턴 구현
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        // Exchange returns the previous value, so of any repeated or concurrent calls only the
        // first gets 0 and continues.
        if (Interlocked.Exchange(ref this.isDisposed, 1) != 0)
        {
            return;
        }

        // The finalizer path sets the flag but touches no managed objects, which may already have
        // been finalized.
        if (!disposing)
        {
            return;
        }

        // Contained entities are disposed before the token.
        DisposeContainedEntities();
        Token?.Dispose();
        Token = null;
    }
}

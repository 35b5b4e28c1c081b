using System;
using System.Threading;

namespace ElviLor.Enc.Common;

/// <summary>
/// Dispose 패턴 기본 클래스. Dispose는 DisposeManagedResources를 한 번만 실행합니다.
/// </summary>
public abstract class DisposableBase : IDisposable
{
    private int _isDisposed;

    protected bool IsDisposed => Volatile.Read(ref _isDisposed) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0) return;

        DisposeManagedResources();
        GC.SuppressFinalize(this);
    }

    protected virtual void DisposeManagedResources() { }
}

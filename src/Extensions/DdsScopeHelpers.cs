using System;
using Rti.Dds.Domain;
using Rti.Dds.Subscription;

namespace ElviLor.Enc.Net.Extensions;

/// <summary>
/// Publication scope 基类 - 提供资源管理和 GC 优化
/// </summary>
public abstract class PublicationScope<TPublisher> : IDisposable where TPublisher : class
{
    private bool _disposed;
    protected TPublisher Publisher { get; }

    /// <summary>构造时进入作用域</summary>
    protected PublicationScope(TPublisher publisher)
    {
        // The publisher is checked before OnEnter runs, so OnEnter can use it safely.
        Publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        OnEnter();
    }

    protected abstract void OnEnter();
    protected abstract void OnExit();

    public void Dispose()
    {
        // Repeated Dispose calls are ignored, so OnExit runs at most once.
        if (_disposed) return;

        try
        {
            OnExit();
        }
        finally
        {
            // The scope is marked disposed even if OnExit throws, so a failed exit is not tried
            // again.
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// 挂起 Publication 发送的作用域。
/// 示例:
/// using (var scope = new PublicationSuspensionScope(writer.Instance)) {
///     writer.Write(sample);
///     // 批量操作
/// } // 自动调用 Resume
/// </summary>
public sealed class PublicationSuspensionScope : PublicationScope<PublisherInstance>
{
    /// <summary>构造时自动挂起 Publication</summary>
    public PublicationSuspensionScope(PublisherInstance publisher) : base(publisher) { }

    protected override void OnEnter()
    {
        // With no entity yet, entering and leaving the scope do nothing.
        Publisher.Entity?.SuspendPublications();
    }

    protected override void OnExit()
    {
        Publisher.Entity?.ResumePublications();
    }
}

/// <summary>
/// Publication 一致性更改的作用域。
/// 示例:
/// using (var scope = new CoherentChangesScope(writer.Instance)) {
///     // 多个相关的写入被视为原子操作
/// } // 自动调用 EndCoherentChanges
/// </summary>
public sealed class CoherentChangesScope : PublicationScope<PublisherInstance>
{
    /// <summary>构造时自动开始一致性更改</summary>
    public CoherentChangesScope(PublisherInstance publisher) : base(publisher) { }

    protected override void OnEnter()
    {
        // Each Begin is paired with exactly one End through Dispose, and nesting follows the DDS
        // rules for coherent sets.
        Publisher.Entity?.BeginCoherentChanges();
    }

    protected override void OnExit()
    {
        Publisher.Entity?.EndCoherentChanges();
    }
}

/// <summary>
/// Subscription scope 基类 - 提供资源管理和 GC 优化
/// </summary>
public abstract class SubscriptionScope<TSubscriber> : IDisposable where TSubscriber : class
{
    private bool _disposed;
    protected TSubscriber Subscriber { get; }

    /// <summary>构造时进入作用域</summary>
    protected SubscriptionScope(TSubscriber subscriber)
    {
        // The subscriber is checked before OnEnter runs, so OnEnter can use it safely.
        Subscriber = subscriber ?? throw new ArgumentNullException(nameof(subscriber));
        OnEnter();
    }

    protected abstract void OnEnter();
    protected abstract void OnExit();

    public void Dispose()
    {
        if (_disposed) return;

        try
        {
            OnExit();
        }
        finally
        {
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// Subscription 一致性访问的作用域。
/// 示例:
/// using (var scope = new CoherentAccessScope(reader.Instance)) {
///     // 一致地读取多个相关的样本
/// } // 自动调用 EndAccess
/// </summary>
public sealed class CoherentAccessScope : SubscriptionScope<SubscriberInstance>
{
    /// <summary>构造时自动开始一致性访问</summary>
    public CoherentAccessScope(SubscriberInstance subscriber) : base(subscriber) { }

    protected override void OnEnter()
    {
        // BeginAccess and EndAccess must be paired, and Dispose guarantees the End call.
        Subscriber.Entity?.BeginAccess();
    }

    protected override void OnExit()
    {
        Subscriber.Entity?.EndAccess();
    }
}

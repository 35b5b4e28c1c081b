/*
 * Holds the lifecycle state of a transport and the events that subclasses raise through it.
 * Received data comes in through Channel, whose pipeline is the channel itself and passes each
 * read on to DataReceived and ReadCompleted. Subclasses change State with SetState, which raises
 * nothing, and then announce the change with FireActive. Close moves the transport to Closed,
 * disposes the registered clean-up tasks and then raises StateChanged. DisposableBase runs the
 * subclass's Dispose0 at most once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace ElviLor.Enc.Common;

/// <summary>
/// 트랜스포트 기본 클래스: 상태, DataReceived/ReadCompleted/StateChanged 이벤트, CleanUpTask 관리.
/// </summary>
public abstract class AbstractTransport : DisposableBase, ITransport
{
    private readonly List<IDisposable> _cleanUpTasks = new();

    protected AbstractTransport()
    {
        // The channel captures this instance and is set in the base constructor, so it exists
        // before any subclass code runs.
        Channel = new TransportChannel(this);
    }

    public abstract ChannelType TransportChannelType { get; }

    public TransportState State { get; private set; } = TransportState.Inactive;

    public bool IsActive => State == TransportState.Active;

    /// <summary>
    /// Its pipeline hands received messages on to DataReceived and ReadCompleted.
    /// </summary>
    public IChannel? Channel { get; }

    public event EventHandler<object>? DataReceived;

    public event EventHandler? ReadCompleted;

    public event EventHandler<TransportState>? StateChanged;

    protected ILogger? Logger { get; init; }

    protected static ILogger CreateLogger(string categoryName) => DefaultLoggerFactory.CreateLogger(categoryName);

    /// <summary>
    /// Raises no event; call FireActive afterwards to announce the new state.
    /// </summary>
    protected void SetState(TransportState state) => State = state;

    protected void FireActive() => StateChanged?.Invoke(this, State);

    protected void FireDataReceived(object message) => DataReceived?.Invoke(this, message);

    protected void FireReadCompleted() => ReadCompleted?.Invoke(this, EventArgs.Empty);

    protected void AddCleanUpTask(IDisposable task)
    {
        lock (_cleanUpTasks) _cleanUpTasks.Add(task);
    }

    /// <summary>
    /// Deregisters the task without disposing it.
    /// </summary>
    protected void RemoveCleanUpTask(IDisposable task)
    {
        lock (_cleanUpTasks) _cleanUpTasks.Remove(task);
    }

    protected void WriteLog(LogLevel level, string message) => Logger?.Write(level, TransportChannelType.ToString(), message);

    protected void WriteExceptionLog(string message, Exception exception) =>
        Logger?.Write(LogLevel.Error, TransportChannelType.ToString(), message, exception);

    /// <summary>
    /// Leaves the Active state and disposes the registered clean-up tasks.
    /// </summary>
    public void Close()
    {
        if (State == TransportState.Closed) return;

        // State is set to Closed before the tasks run, so a second Close, including one made from
        // inside a task, returns at the check above.
        SetState(TransportState.Closed);
        IDisposable[] tasks;
        // The list is copied and cleared under the lock, so each task is disposed by Close at most
        // once, and the disposal itself runs outside the lock.
        lock (_cleanUpTasks)
        {
            tasks = _cleanUpTasks.ToArray();
            _cleanUpTasks.Clear();
        }

        foreach (var task in tasks)
        {
            task.Dispose();
        }

        // If a task throws, the tasks after it and this event are skipped, and State stays Closed.
        StateChanged?.Invoke(this, State);
    }

    public abstract void Write(object sample);

    public abstract void Write<TSample>(TSample sample) where TSample : class, IEquatable<TSample>;

    protected virtual void Dispose0() { }

    protected sealed override void DisposeManagedResources() => Dispose0();

    private sealed class TransportChannel(AbstractTransport transport) : IChannel, IChannelPipeline
    {
        public IChannelPipeline? Pipeline => this;

        /// <summary>
        /// These calls turn pipeline reads into the transport's DataReceived and ReadCompleted
        /// events.
        /// </summary>
        public void FireChannelRead(object msg) => transport.FireDataReceived(msg);

        public void FireChannelReadComplete() => transport.FireReadCompleted();
    }
}

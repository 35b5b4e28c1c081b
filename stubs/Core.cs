// STAND-IN for the RTI Connext DDS .NET API: entity base, handles, statuses and the small Omg/Rti.Types pieces.
using System.Reflection;
using Omg.Dds.Core;

namespace Rti.Dds.Core
{
    /// <summary>Base of every entity: handle, enable state, parent/children, disposal.</summary>
    public abstract class Entity : IDisposable
    {
        static long _lastHandle;
        internal static InstanceHandle NewHandle() => new() { Value = Interlocked.Increment(ref _lastHandle) };

        readonly object _lock = new();
        internal readonly List<Entity> Children = new();
        internal Entity? Parent;
        internal bool Disposed;

        public InstanceHandle InstanceHandle { get; } = NewHandle();
        public bool Enabled { get; private set; }
        internal bool Live => Enabled && !Disposed;
        internal Rti.Dds.Domain.DomainParticipant Participant => this as Rti.Dds.Domain.DomainParticipant ?? Parent!.Participant;
        internal Bus Bus => Participant.Home;
        /// <summary>Whether children created (or waiting) under this entity get enabled with it.</summary>
        internal virtual bool AutoEnableChildren => true;

        public void Enable()
        {
            lock (Bus.Sync)
            {
                if (Disposed) throw new DdsException("Entity already disposed");
                if (Parent is { Enabled: false }) throw new DdsException("Parent entity is not enabled");
                SetEnabled();
            }
            Bus.Rematch();
        }

        internal void SetEnabled()
        {
            if (Enabled) return;
            Enabled = true;
            if (AutoEnableChildren) foreach (var c in Children) c.SetEnabled();
        }

        public EntityLock Lock() => new(_lock);

        public void Dispose()
        {
            lock (Bus.Sync)
            {
                if (Disposed) return;
                DisposeCore();
                Parent?.Children.Remove(this);
            }
            Bus.Rematch();
        }

        /// <summary>Adds a child created under this entity; it starts enabled if this one is enabled and auto-enables.</summary>
        internal TChild Adopt<TChild>(TChild child) where TChild : Entity
        {
            lock (Bus.Sync)
            {
                if (Disposed) throw new DdsException("Parent entity already disposed");
                child.Parent = this;
                Children.Add(child);
                if (Enabled && AutoEnableChildren) child.SetEnabled();
            }
            Bus.Rematch();
            return child;
        }

        internal void DisposeChildren()
        {
            lock (Bus.Sync)
            {
                foreach (var c in Children) c.DisposeCore();
                Children.Clear();
                OnDisposeChildren();
            }
            Bus.Rematch();
        }

        internal IEnumerable<Entity> Descendants() => Children.SelectMany(c => c.Descendants().Prepend(c));

        void DisposeCore()
        {
            Disposed = true;
            foreach (var c in Children) c.DisposeCore();
            Children.Clear();
            OnDisposed();
        }

        internal virtual void OnDisposed() { }
        internal virtual void OnDisposeChildren() { }
    }

    /// <summary>Holds the entity's exclusive lock until disposed.</summary>
    public sealed class EntityLock : IDisposable
    {
        readonly object _target;
        internal EntityLock(object target) { _target = target; Monitor.Enter(target); }
        public void Dispose() => Monitor.Exit(_target);
    }

    public readonly record struct InstanceHandle
    {
        internal long Value { get; init; }
        public static InstanceHandle Nil => default;
        public bool IsNil => Value == 0;
        public override string ToString() => Value.ToString();
    }

    public readonly struct Guid { public static Guid Auto => default; }
    public sealed class Cookie { }

    /// <summary>An event whose last raise is replayed to the first handler attached after it, since matching here
    /// happens synchronously, before the creator of an entity can attach its handlers.</summary>
    internal sealed class StatusEvent<TH> where TH : Delegate
    {
        TH? _handlers;
        Action<TH>? _pending;

        public void Add(TH h)
        {
            Action<TH>? p;
            lock (this) { _handlers = (TH)Delegate.Combine(_handlers, h); p = _pending; _pending = null; }
            p?.Invoke(h);
        }

        public void Remove(TH h) { lock (this) _handlers = (TH?)Delegate.Remove(_handlers, h); }

        public void Raise(Action<TH> call)
        {
            TH? h;
            lock (this) { h = _handlers; if (h == null) { _pending = call; return; } }
            call(h);
        }
    }

    /// <summary>Deep-enough copy of a sample: every field of the object graph is copied, strings are shared.</summary>
    internal static class Copier
    {
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>
        /// Samples reach readers as a reflection copy of the writer's object rather than being
        /// serialized and deserialized as in Connext, so nothing here enforces Bound limits.
        /// </summary>
        internal static object Copy(object o) => Copy(o, new Dictionary<object, object>(ReferenceEqualityComparer.Instance))!;

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string);

        static object? Copy(object? o, Dictionary<object, object> seen)
        {
            if (o is null or string or Delegate or MemberInfo || Plain(o.GetType())) return o;
            if (seen.TryGetValue(o, out var done)) return done;
            if (o is Array a)
            {
                var ca = (Array)a.Clone();
                seen[o] = ca;
                if (a.Rank == 1 && !Plain(a.GetType().GetElementType()!))
                    for (int i = 0; i < a.Length; i++) ca.SetValue(Copy(a.GetValue(i), seen), i);
                return ca;
            }
            var c = Clone.Invoke(o, null)!;
            seen[o] = c;
            for (var t = o.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!Plain(f.FieldType)) f.SetValue(c, Copy(f.GetValue(o), seen));
            return c;
        }

        /// <summary>Runs a listener call; a throwing listener never reaches the writer.</summary>
        internal static void Safe(Action a) { try { a(); } catch { } }
    }
}

namespace Rti.Dds.Core.Status
{
    public readonly record struct InconsistentTopicStatus(int TotalCount, int TotalCountChange);
    /// <summary>
    /// Unlike the DDS publication and subscription matched statuses, these records have no
    /// TotalCountChange field.
    /// </summary>
    public readonly record struct PublicationMatchedStatus(int TotalCount, int CurrentCount, int CurrentCountChange, InstanceHandle LastSubscriptionHandle);
    public readonly record struct SubscriptionMatchedStatus(int TotalCount, int CurrentCount, int CurrentCountChange, InstanceHandle LastPublicationHandle);
    /// <summary>
    /// These statuses have no fields in this stub, whereas the DDS ones report counts such as
    /// TotalCount and TotalCountChange.
    /// </summary>
    public struct LivelinessLostStatus { }
    public struct OfferedDeadlineMissedStatus { }
    public struct OfferedIncompatibleQosStatus { }
    public struct ReliableReaderActivityChangedStatus { }
    public struct ReliableWriterCacheChangedStatus { }
    public struct ServiceRequestAcceptedStatus { }
    public struct RequestedDeadlineMissedStatus { }
    public struct RequestedIncompatibleQosStatus { }
    public struct SampleLostStatus { }
    public struct SampleRejectedStatus { }
}

namespace Rti.Dds.Dynamic { internal static class _NsAnchor { } }
namespace Rti.Types
{
    /// <summary>A sequence: a list with a parameterless constructor.</summary>
    public class Sequence<T> : List<T>, Omg.Types.ISequence<T> { }
}
namespace Rti.Types.Dynamic { internal static class _NsAnchor { } }
namespace Rti.DataTypeSerialization.Meta { public enum TypeCode { } }
namespace Omg.Dds.Core
{
    public class DdsException : Exception
    {
        public DdsException(string message) : base(message) { }
        public DdsException(string message, Exception inner) : base(message, inner) { }
    }
}
namespace Omg.Dds.Subscription { internal static class _NsAnchor { } }
namespace Omg.Types
{
    public interface ISequence<T> : IList<T> { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class BoundAttribute : Attribute { public BoundAttribute(int value) { Value = value; } public int Value { get; } }
}

/*
 * Mirrors the publication scopes for a SubscriberInstance. Construction calls OnEnter and the
 * first Dispose calls OnExit, so BeginAccess and EndAccess stay paired around a using block.
 */
namespace ElviLor.Enc.Net
{
    public abstract class SubscriptionScope<TSubscriber> : IDisposable
        where TSubscriber : class
    {
        private bool _disposed;

        protected SubscriptionScope(TSubscriber subscriber)
        {
            Subscriber = subscriber ?? throw new ArgumentNullException(nameof(subscriber));
            OnEnter();
        }

        protected TSubscriber Subscriber { get; }

        protected abstract void OnEnter();
        protected abstract void OnExit();

        /// <summary>
        /// 스코프를 종료하며 OnExit를 한 번만 호출한다.
        /// OnExit가 예외를 던져도 SuppressFinalize는 반드시 호출된다.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                OnExit();
            }
            finally
            {
                // Marked disposed even when OnExit throws, so later Dispose calls return without
                // calling EndAccess again.
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }
    }

    public sealed class CoherentAccessScope : SubscriptionScope<SubscriberInstance>
    {
        public CoherentAccessScope(SubscriberInstance subscriber) : base(subscriber) { }

        /// <summary>
        /// When Entity is null, neither BeginAccess nor EndAccess is called.
        /// </summary>
        protected override void OnEnter() => Subscriber.Entity?.BeginAccess();
        protected override void OnExit() => Subscriber.Entity?.EndAccess();
    }
}

/*
 * Brackets work on a PublisherInstance's entity. The constructor calls OnEnter at once and the
 * first Dispose calls OnExit, so a using block keeps suspend and resume, or begin and end of
 * coherent changes, paired even when the block throws.
 */
namespace ElviLor.Enc.Net
{
    public abstract class PublicationScope<TPublisher> : IDisposable
        where TPublisher : class
    {
        private bool _disposed;

        /// <summary>
        /// OnEnter runs inside this base constructor, before any derived constructor body, so
        /// overrides may rely only on Publisher.
        /// </summary>
        protected PublicationScope(TPublisher publisher)
        {
            Publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            OnEnter();
        }

        protected TPublisher Publisher { get; }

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
                // Set in finally so an OnExit that throws still counts as done, and a later
                // Dispose does not call it again.
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }
    }

    public sealed class PublicationSuspensionScope : PublicationScope<PublisherInstance>
    {
        public PublicationSuspensionScope(PublisherInstance publisher) : base(publisher) { }

        /// <summary>
        /// When Entity is null, both entering and leaving the scope do nothing.
        /// </summary>
        protected override void OnEnter() => Publisher.Entity?.SuspendPublications();
        protected override void OnExit() => Publisher.Entity?.ResumePublications();
    }

    /// <summary>
    /// 여러 Writer의 변경을 하나의 연관 데이터셋으로 묶는다
    /// </summary>
    public sealed class CoherentChangesScope : PublicationScope<PublisherInstance>
    {
        public CoherentChangesScope(PublisherInstance publisher) : base(publisher) { }

        protected override void OnEnter() => Publisher.Entity?.BeginCoherentChanges();
        protected override void OnExit() => Publisher.Entity?.EndCoherentChanges();
    }
}

/*
 * Build gets or creates the publisher named PublisherName without a profile, then a DataWriter of
 * T for TopicKey with Profile applied to the writer only; a null participant instance does
 * nothing.
 */
namespace ElviLor.Enc.Net {
    public class DdsWriter<T> : DdsWriter where T : class, IEquatable<T> {
        public string PublisherName { get; init; } = "DefaultPublisher";

        public DdsWriter() : base(typeof(T)) { }

        internal override void Build(DomainParticipantInstance instance) {
            if(instance == null) return;

            instance.GetOrCreatePublisher(new PublisherConfiguration(PublisherName))
            .GetOrCreateDataWriter<T>(new DataWriterConfiguration(TopicKey).WithProfile(Profile));
        }
    }
}

/*
 * Build gets or creates the subscriber named SubscriberName without a profile, then a DataReader
 * of T for TopicKey with Profile applied to the reader only; a null participant instance does
 * nothing.
 */
namespace ElviLor.Enc.Net {
    public class DdsReader<T> : DdsReader where T : class, IEquatable<T> {
        public string SubscriberName { get; init; } = "DefaultSubscriber";

        public DdsReader() : base(typeof(T)) { }

        internal override void Build(DomainParticipantInstance instance) {
            if (instance == null) return;

            instance.GetOrCreateSubscriber(new SubscriberConfiguration(SubscriberName))
                .GetOrCreateDataReader<T>(new DataReaderConfiguration(TopicKey).WithProfile(Profile));
        }
    }
}

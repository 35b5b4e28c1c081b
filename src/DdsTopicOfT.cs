/*
 * Build gets or creates a topic of T on the participant from TopicKey and Profile, and skips a
 * null participant instance.
 */
namespace ElviLor.Enc.Net {
    public class DdsTopic<T> : DdsTopic where T : class, IEquatable<T> {
        public DdsTopic() : base(typeof(T)) { }

        internal override void Build(DomainParticipantInstance instance) {
            if(instance == null) return;

            instance.GetOrCreateTopic<T>(new TopicConfiguration(TopicKey).WithProfile(Profile));
        }
    }
}

/*
 * Gets or creates a publisher named Name with Profile; a null participant instance is ignored.
 */
namespace ElviLor.Enc.Net {
    public class DdsPublisher : DdsObject {
        internal override void Build(DomainParticipantInstance instance) {
            instance?.GetOrCreatePublisher(new PublisherConfiguration(Name).WithProfile(Profile));
        }
    }
}

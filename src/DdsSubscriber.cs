/*
 * Gets or creates a subscriber named Name with Profile; a null participant instance is ignored.
 */
namespace ElviLor.Enc.Net {
    public class DdsSubscriber : DdsObject {
        internal override void Build(DomainParticipantInstance instance) {
            instance?.GetOrCreateSubscriber(new SubscriberConfiguration(Name).WithProfile(Profile));
        }
    }
}

/*
 * Base for named DDS entity descriptions with a profile, each creating its entity on a participant
 * instance through Build.
 */
namespace ElviLor.Enc.Net {
    public abstract class DdsObject {
        public string Name { get; init; } = "";
        public string Profile { get; init; } = "";

        public virtual void Deconstruct(out string name, out string profile) {
            name = this.Name;
            profile = this.Profile;
        }

        internal abstract void Build(DomainParticipantInstance instance);
    }
}

/*
 * Non-generic writer base, letting writers of different topic types share one type.
 */
namespace ElviLor.Enc.Net {
    public abstract class DdsWriter : TopicObject {
        protected DdsWriter(Type topicType) : base(topicType) { }
    }
}

/*
 * Non-generic reader base, letting readers of different topic types share one type.
 */
namespace ElviLor.Enc.Net {
    public abstract class DdsReader : TopicObject {
        protected DdsReader(Type topicType) : base(topicType) { }
    }
}

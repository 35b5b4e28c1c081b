/*
 * Non-generic topic base, letting topics of different types share one type.
 */
namespace ElviLor.Enc.Net {
    public abstract class DdsTopic : TopicObject {
        protected DdsTopic(Type topicType) : base(topicType) { }
    }
}

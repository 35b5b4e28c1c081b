/*
 * Base for descriptions bound to a topic type. TopicKey is built again on each access from
 * TopicType, TopicName and TypeName, and Deconstruct returns that key with the name and profile.
 */
using System.Collections.Immutable;

namespace ElviLor.Enc.Net {
    public abstract class TopicObject : DdsObject {
        protected TopicObject(Type topicType) { 
            TopicType = topicType;
        }

        public Type TopicType { get; init; }
        /// <summary>
        /// Empty names fall back to the type's Name in TopicKey.Create: a type Foo with no names
        /// gives (Foo, "Foo", "Foo"), and TopicName "a" alone gives (Foo, "a", "Foo").
        /// </summary>
        public TopicKey TopicKey => ElviLor.Enc.Net.TopicKey.Create(TopicType, TopicName, TypeName);

        public string TopicName { get; init; } = "";
        public string TypeName { get; init; } = "";

        public void Deconstruct(out TopicKey topicKey, out string name, out string profile) {
            topicKey = TopicKey;
            name = Name;
            profile = Profile;
        }
    }
}

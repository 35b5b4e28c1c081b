using System.Text;

namespace ElviLor.Enc.Net {
    /// <summary>
    /// RTI Connext DDS의 UnTypedDataReader를 구성하기 위한 모델입니다.
    /// </summary>
    public record UnTypedReader : UnTypedTopicObject<DdsReader> {

        /// <summary>
        /// UnTypedReader 특유의 속성으로, 
        /// DdsSubscriber의 이름인 SubscriberName 속성을 DdsReader에 적용합니다.
        /// </summary>
        public string SubscriberName { get; init; } = "DefaultSubscriber";

        /// <summary>
        /// UnTypedReader를 초기화합니다.
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="name"></param>
        /// <param name="profile"></param>
        /// <param name="subscriberName"></param>
        public UnTypedReader(TopicKey topic, string name = "", string profile = "", string subscriberName = "DefaultSubscriber") : base(topic, name, profile) {
            this.SubscriberName = subscriberName;
        }

        /// <summary>
        /// 오버라이드 되지 않은 속성을 UnTypedReader에 적용합니다.
        /// </summary>
        /// <param name="topicObject">DDS Topic Object(DdsReader)</param>
        /// <exception cref="InvalidOperationException"></exception>
        protected override void ApplyAdditionalProperties(TopicObject topicObject) {
            // A null or empty SubscriberName skips the step and keeps whatever subscriber name the
            // reader entity already holds.
            if (topicObject is DdsReader reader && !string.IsNullOrEmpty(SubscriberName)) {
                PropertyCache propertyCache = PropertyCacheHelper.GetPropertyCache(GenericType);
                try {
                    // The property is only written when the cached property exists and has a
                    // setter; otherwise nothing is applied and no error is raised.
                    if (propertyCache.SubscriberNameProperty?.CanWrite == true)
                        propertyCache.SubscriberNameProperty.SetValue(reader, SubscriberName);
                } catch (Exception ex) {
                    // Reflection failures are rethrown with the original as inner exception so the
                    // caller sees the cause.
                    throw new InvalidOperationException($"SubscriberName 속성 적용 중 오류가 발생했습니다: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// UnTypedReader 특유의 정적 팩토리 메서드로, UnTypedReader를 생성합니다.
        /// </summary>
        /// <param name="topicType"></param>
        /// <param name="topicName"></param>
        /// <param name="typeName"></param>
        /// <param name="name"></param>
        /// <param name="profile"></param>
        /// <param name="subscriberName"></param>
        /// <returns></returns>
        public static UnTypedReader Create(
            Type? topicType, string topicName="", 
            string typeName="", string name = "", string profile = "", string subscriberName = "DefaultSubscriber") 
            => new(TopicKey.Create(topicType, topicName, typeName), name, profile, subscriberName);

        /// <summary>
        /// Follows the compiler-generated record format, e.g. "UnTypedReader { ..., SubscriberName
        /// = DefaultSubscriber }".
        /// </summary>
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(UnTypedReader));
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// A ", " separator is added only when the base printed members, so the output never starts
        /// with a comma.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder) {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("SubscriberName = ");
            builder.Append((object?)this.SubscriberName);
            return true;
        }

        /// <summary>
        /// SubscriberName is folded into the base hash so that two readers differing only by
        /// subscriber hash differently.
        /// </summary>
        public override int GetHashCode()
            => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SubscriberName);
    }
}

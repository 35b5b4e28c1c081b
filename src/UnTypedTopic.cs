/*
 * Describes a DDS topic, writer or reader by a TopicKey plus an optional name and profile, and
 * turns that description into a closed generic TopicObject at runtime. The generic type is built
 * from T's registered generic definition and the key's TopicType, then created with Activator. It
 * is filled by reflection: the common string properties first, then subclass extras such as a
 * writer's PublisherName. The implicit conversions run this path, and empty strings are never
 * written.
 */
namespace ElviLor.Enc.Net
{
    public abstract record UnTypedTopicObject<T>(
        TopicKey Topic,
        string Name = "",
        string Profile = "") : IEquatable<UnTypedTopicObject<T>> where T : TopicObject
    {
        /// <summary>
        /// Resolved again on every access. With T as DdsWriter and a TopicType Foo, this gives
        /// DdsWriter&lt;Foo&gt;. A T not registered in GenericTypeHelper throws
        /// InvalidOperationException.
        /// </summary>
        public virtual Type GenericType => GenericTypeHelper.MakeGenericType(typeof(T), Topic.TopicType);

        public Type TopicType => Topic.TopicType;
        /// <summary>
        /// A null name maps to an empty string, which the property copy then skips.
        /// </summary>
        public string TopicName => Topic.TopicName ?? "";
        public string TypeName => Topic.TypeName ?? "";

        protected void ApplyTopicProperties(TopicObject topicObject)
        {
            ArgumentNullException.ThrowIfNull(topicObject);

            // Keyed by the closed type, so each topic type's properties are looked up once.
            var propertyCache = PropertyCacheHelper.GetPropertyCache(GenericType);
            try
            {
                // Each value is copied only when it is non-empty and the created type has a
                // writable property of that name; otherwise it is skipped silently.
                if (!string.IsNullOrEmpty(Name))
                {
                    if (propertyCache.NameProperty?.CanWrite == true)
                    {
                        propertyCache.NameProperty.SetValue(topicObject, Name);
                    }
                }

                if (!string.IsNullOrEmpty(TopicName))
                {
                    if (propertyCache.TopicNameProperty?.CanWrite == true)
                    {
                        propertyCache.TopicNameProperty.SetValue(topicObject, TopicName);
                    }
                }

                if (!string.IsNullOrEmpty(TypeName))
                {
                    if (propertyCache.TypeNameProperty?.CanWrite == true)
                    {
                        propertyCache.TypeNameProperty.SetValue(topicObject, TypeName);
                    }
                }

                if (!string.IsNullOrEmpty(Profile))
                {
                    if (propertyCache.ProfileProperty?.CanWrite == true)
                    {
                        propertyCache.ProfileProperty.SetValue(topicObject, Profile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure, such as a setter that throws, surfaces as one
                // InvalidOperationException that keeps the original as its inner exception.
                throw new InvalidOperationException("토픽 속성 적용 중 오류가 발생했습니다: " + ex.Message, ex);
            }
        }

        protected T To() => ToObject<T>();

        protected virtual void ApplyAdditionalProperties(TopicObject topicObject)
        {
            // 하위 클래스에서 오버라이드하여 추가 속성 적용 가능 (예: Writer의 PublisherName)
        }

        /// <summary>
        /// CreateInstance needs a public parameterless constructor on GenericType, and the cast
        /// succeeds only when that instance is a TObj. Subclass properties are applied after the
        /// common ones.
        /// </summary>
        protected TObj ToObject<TObj>() where TObj : TopicObject
        {
            var topicObject = (TObj)Activator.CreateInstance(GenericType)!;
            ApplyTopicProperties(topicObject);
            ApplyAdditionalProperties(topicObject);
            return topicObject;
        }

        /// <summary>
        /// Each conversion creates and fills a new object.
        /// </summary>
        public static implicit operator TopicObject(UnTypedTopicObject<T> unTypedTopic) => unTypedTopic.To();
        public static implicit operator DdsTopic(UnTypedTopicObject<T> unTypedTopic) => unTypedTopic.ToObject<DdsTopic>();
        public static implicit operator DdsWriter(UnTypedTopicObject<T> unTypedTopic) => unTypedTopic.ToObject<DdsWriter>();
        public static implicit operator DdsReader(UnTypedTopicObject<T> unTypedTopic) => unTypedTopic.ToObject<DdsReader>();
    }

    public record UnTypedTopic : UnTypedTopicObject<DdsTopic>
    {
        public UnTypedTopic(TopicKey topic, string name = "", string profile = "")
            : base(topic, name, profile) { }

        public static implicit operator DdsTopic(UnTypedTopic unTypedTopic) => unTypedTopic.To();

        /// <summary>
        /// Builds the key from the type and names; names left empty are not copied on conversion.
        /// </summary>
        public static UnTypedTopic Create(Type topicType, string topicName = "", string typeName = "", string name = "", string profile = "") =>
            new(TopicKey.Create(topicType, topicName, typeName), name, profile);
    }

    public record UnTypedWriter : UnTypedTopicObject<DdsWriter>
    {
        /// <summary>
        /// A writer gets "DefaultPublisher" unless another name is given; an empty name leaves the
        /// created writer's PublisherName unchanged.
        /// </summary>
        public string PublisherName { get; init; } = "DefaultPublisher";

        public UnTypedWriter(TopicKey topic, string name = "", string profile = "", string PublisherName = "DefaultPublisher")
            : base(topic, name, profile)
        {
            this.PublisherName = PublisherName;
        }

        public static implicit operator DdsWriter(UnTypedWriter writer) => writer.To();

        protected override void ApplyAdditionalProperties(TopicObject topicObject)
        {
            // Only a DdsWriter gets PublisherName, and only if its closed type exposes a writable
            // PublisherName property.
            if (topicObject is DdsWriter && !string.IsNullOrEmpty(PublisherName))
            {
                var propertyCache = PropertyCacheHelper.GetPropertyCache(GenericType);
                try
                {
                    if (propertyCache.PublisherNameProperty?.CanWrite == true)
                    {
                        propertyCache.PublisherNameProperty.SetValue(topicObject, PublisherName);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("PublisherName 속성 적용 중 오류가 발생했습니다: " + ex.Message, ex);
                }
            }
        }

        public static UnTypedWriter Create(
            Type topicType,
            string topicName = "",
            string typeName = "",
            string name = "",
            string profile = "",
            string publisherName = "DefaultPublisher") => new(
            TopicKey.Create(topicType, topicName, typeName),
            name,
            profile,
            publisherName);
    }
}

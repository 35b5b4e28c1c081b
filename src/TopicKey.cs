namespace ElviLor.Enc.Net {
    /// <summary>
    /// 토픽을 구별하기 위한 식별자로, 타입/토픽명/타입명 3요소로 특정됩니다.
    /// </summary>
    /// <remarks> 
    /// <para>
    /// 일반적으로 DataWriter/Reader에 키로 사용되며 DomainParticipant에 DataWriter/Reader을 등록하는 데에도 사용됩니다.
    /// </para>
    /// <para>
    /// <strong>Note)</strong> (<see cref="TopicType"/>, new String(), string.Empty)는 등록된 TypeSupport 목록에서 TypeSupport를 찾지 못하는 상황을
    /// 해결하기 위한 메서드입니다.
    /// </para>
    /// </remarks>
    public record TopicKey(Type TopicType, string TopicName, string TypeName) {

        /// <summary>
        /// C# 타입 정보입니다.
        /// </summary>
        /// <remarks>
        /// 기본 값은 <see langword="null"/>으로, 일반 Writer/Reader 모델을 사용할 때에는 <see langword="null"/>이지만
        /// UnTyped Writer/Reader 모델을 사용할 때에는 .NET DDS Framework에서 요구하는 타입이 입력되어 있습니다.
        /// </remarks>
        public Type TopicType { get; init; } = TopicType;
        /// <summary>
        /// DDS에 등록된 토픽 이름입니다.
        /// </summary>
        /// <remarks>
        /// 기본 값은 <see cref="TopicType"/>.Name으로, 일반 Writer/Reader 모델과 UnTyped Writer/Reader에 모두 유효합니다.
        /// </remarks>
        public string TopicName { get; init; } = TopicName;
        /// <summary>
        /// DDS에 등록된 타입 이름입니다.
        /// </summary>
        /// <remarks>
        /// 기본 값은 <see cref="TopicType"/>.Name으로, 일반 Writer/Reader 모델을 사용할 때에 유효하고,
        /// UnTyped Writer/Reader 모델을 사용할 때에는 .NET DDS Framework에서 요구하는 이름이 입력되어 있습니다.
        /// </remarks>
        public string TypeName { get; init; } = TypeName;

        public static TopicKey Create(Type? TopicType, string TopicName = "", string TypeName = "") {
            // Only an exact empty string falls back to the type name; a null TopicType throws here
            // when a name is missing.
            if (TopicName == string.Empty) TopicName = TopicType!.Name;
            if (TypeName == string.Empty) TypeName = TopicType!.Name;

            // TopicType may still be null when both names are given, since the null-forgiving
            // operator does not check it.
            return new TopicKey(TopicType!, TopicName, TypeName);
        }

        public static implicit operator TopicKey(Type TopicType) 
            => Create(TopicType);

        /// <summary>
        /// A (type, name) pair uses the one string as both the topic name and the type name.
        /// </summary>
        public static implicit operator TopicKey((Type, string) props) {
            return Create(props.Item1, props.Item2, props.Item2);
        }

        public static implicit operator TopicKey((Type, string, string) props) {
            return Create(props.Item1, props.Item2, props.Item3);
        }
    }

}

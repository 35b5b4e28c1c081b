using System.Collections.Concurrent;
using System.Reflection;

namespace ElviLor.Enc.Net
{
    /// <summary>Name/TopicName/TypeName/Profile 등 공통 속성 캐시 레코드.</summary>
    public record PropertyCache(
        PropertyInfo? NameProperty,
        PropertyInfo? TopicNameProperty,
        PropertyInfo? TypeNameProperty,
        PropertyInfo? ProfileProperty,
        PropertyInfo? PublisherNameProperty,
        PropertyInfo? SubscriberNameProperty)
    {
        /// <summary>
        /// Missing properties stay null, and callers skip them without treating it as an error.
        /// </summary>
        public static PropertyCache Create(Type type) => new(
            type.GetProperty(nameof(DdsTopic.Name)),
            type.GetProperty(nameof(DdsTopic.TopicName)),
            type.GetProperty(nameof(DdsTopic.TypeName)),
            type.GetProperty(nameof(DdsTopic.Profile)),
            // Writer/Reader에서만 존재 — DdsTopic에는 없으므로 nullable
            type.GetProperty("PublisherName"),
            type.GetProperty("SubscriberName"));
    }

    /// <summary>
    /// DDS 도메인 타입(DdsTopic/DdsWriter/DdsReader 등)의 PropertyInfo를 타입별로 캐싱한다.
    /// </summary>
    internal static class PropertyCacheHelper
    {
        /// <summary>
        /// Entries are cached for each type and never removed, so the cache lives as long as the
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyCache> _propertyCache = new();

        /// <summary>타입에 대한 PropertyCache 반환 (없으면 생성 후 캐싱)</summary>
        public static PropertyCache GetPropertyCache(Type type) => _propertyCache.GetOrAdd(type, PropertyCache.Create);
    }
}

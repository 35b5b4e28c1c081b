/*
 * Provides the logger factory that the library creates its loggers from, and ILogger extensions
 * that add a category and optional scoped properties to each entry. Write is the single path for
 * all of them: the shorthands only fix the level. Write returns before building any scope when
 * that level is disabled.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ElviLor.Enc.Common;

/// <summary>
/// 라이브러리 전체가 쓰는 로거 팩토리. Factory는 첫 로거가 만들어지기 전에 바꿀 수 있습니다.
/// </summary>
public static class DefaultLoggerFactory
{
    /// <summary>
    /// The default is a factory with no providers. Loggers already created keep the factory they
    /// came from, so a replacement only affects loggers created afterwards.
    /// </summary>
    public static ILoggerFactory Factory { get; set; } = LoggerFactory.Create(_ => { });

    public static ILogger CreateLogger(string categoryName) => Factory.CreateLogger(categoryName);

    public static ILogger CreateLogger<T>() => Factory.CreateLogger<T>();

    public static ILogger GetInstance(Type type) => Factory.CreateLogger(type);
}

/// <summary>
/// 카테고리와 속성을 붙여 기록하는 ILogger 확장
/// </summary>
public static class LogExtensions
{
    public static void Write(this ILogger logger, LogLevel level, string category, string message, Exception? exception = null, EventId? eventId = null, params (string Key, object Value)[] properties)
    {
        if (!logger.IsEnabled(level)) return;

        // A scope opens only when properties are given; a duplicate key makes ToDictionary throw.
        using var scope = properties.Length == 0 ? null : logger.BeginScope(properties.ToDictionary(p => p.Key, p => p.Value));
        // Category and message are passed as template values, so braces inside the message are not
        // parsed as placeholders. When no event id is given, the default id 0 is logged.
        logger.Log(level, eventId ?? default, exception, "[{Category}] {Message}", category, message);
    }

    public static void Error(this ILogger logger, string category, string message, Exception? exception = null, EventId? eventId = null, params (string Key, object Value)[] properties)
        => logger.Write(LogLevel.Error, category, message, exception, eventId, properties);

    public static void Warn(this ILogger logger, string category, string message, Exception? exception = null, EventId? eventId = null, params (string Key, object Value)[] properties)
        => logger.Write(LogLevel.Warning, category, message, exception, eventId, properties);

    public static void Info(this ILogger logger, string category, string message, Exception? exception = null, EventId? eventId = null, params (string Key, object Value)[] properties)
        => logger.Write(LogLevel.Information, category, message, exception, eventId, properties);

    public static void Debug(this ILogger logger, string category, string message, Exception? exception = null, EventId? eventId = null, params (string Key, object Value)[] properties)
        => logger.Write(LogLevel.Debug, category, message, exception, eventId, properties);
}

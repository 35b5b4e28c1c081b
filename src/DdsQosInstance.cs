using System;

namespace ElviLor.Enc.Net;

/// <summary>
/// QoS를 관리하는 DDS 인스턴스 기본 클래스
/// </summary>
/// <typeparam name="TKey">키 타입</typeparam>
/// <typeparam name="TEntityQos">엔터티 QoS 타입</typeparam>
public abstract class DdsQosInstance<TKey, TEntityQos>
    : DdsInstance<TKey>,
        IDdsQosInstance<TKey, TEntityQos>
    where TEntityQos : IEquatable<TEntityQos>
{
    public abstract TEntityQos Qos { get; protected set; }

    /// <summary>
    /// QoS 프로필에 따른 엔터티 QoS 조회
    /// </summary>
    protected abstract TEntityQos GetEntityQos(string profile);

    public bool SetQos(TEntityQos qos)
    {
        // A null QoS throws instead of returning false; only failures from the Qos setter are
        // logged and reported as false.
        ArgumentNullException.ThrowIfNull(qos, nameof(qos));

        try
        {
            this.Qos = qos; // 속성에 값을 할당
            return true;
        }
        catch (Exception ex)
        {
            WriteExceptionLog("Failed to set QoS: " + ex.Message, ex);
            return false;
        }
    }

    public bool SetQos(string profile)
    {
        // Whitespace-only names count as missing and throw, unlike later lookup failures, which
        // return false.
        if (string.IsNullOrWhiteSpace(profile))
        {
            throw new ArgumentNullException(
                nameof(profile),
                "Profile name cannot be null or empty."
            );
        }

        try
        {
            // QoS 프로필을 가져와서 엔터티 QoS에 로드
            if (GetEntityQos(profile) is not { } qos)
            {
                throw new InvalidOperationException(
                    "Failed to get QoS for profile: " + profile
                );
            }

            this.Qos = qos; // 속성에 값을 할당
            return true;
        }
        catch (Exception ex)
        {
            WriteExceptionLog(
                $"Failed to set QoS from profile {profile}: {ex.Message}",
                ex
            );
            return false;
        }
    }
}

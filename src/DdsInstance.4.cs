using System.Diagnostics.CodeAnalysis;

using Microsoft.Extensions.Logging;

using Rti.Dds.Core;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS 엔티티 구성을 위한 베이스 구성 클래스입니다.
/// </summary>
/// <typeparam name="TInstance">구성 타입</typeparam>
/// <typeparam name="TKey">엔티티 키 타입</typeparam>
/// <typeparam name="TEntity">엔티티(DataReader/DataWriter/Topic) 타입</typeparam>
/// <typeparam name="TEntityQos">엔티티 Qos 타입</typeparam>
public abstract class DdsInstance<TInstance, TKey, TEntity, TEntityQos> : DdsInstance<TInstance, TKey, TEntity>, IDdsInstance<TInstance, TKey, TEntity, TEntityQos>
    where TInstance : DdsInstance<TInstance, TKey, TEntity, TEntityQos>
    where TEntity : Entity
    where TEntityQos : IEquatable<TEntityQos>
{
    /// <summary>
    /// 엔티티 Qos
    /// </summary>
    public abstract TEntityQos Qos { get; protected set; }

    /// <summary>
    /// 지정된 프로필에 대한 엔티티 Qos를 가져옵니다.
    /// </summary>
    /// <param name="profile">프로필</param>
    /// <returns>지정된 프로필에 대한 엔티티 Qos</returns>
    [return: NotNullIfNotNull(nameof(profile))]
    protected abstract TEntityQos GetEntityQos(string profile);

    /// <summary>
    /// 지정된 Qos로 엔티티 Qos를 설정합니다.
    /// </summary>
    /// <param name="qos">설정할 Qos</param>
    /// <returns>설정 성공하면 true, 실패하면 false</returns>
    public bool SetQos(TEntityQos qos)
    {
        // A null qos is a caller error and throws rather than returning false, unlike failures
        // while assigning.
        ArgumentNullException.ThrowIfNull(qos);

        // The Qos setter is abstract, so a derived entity may reject the value; any such exception
        // becomes a logged false return.
        try
        {
            Qos = qos;
            return true;
        }
        catch (Exception ex)
        {
            WriteExceptionLog("Failed to set QoS: " + ex.Message, ex);
            return false;
        }
    }

    /// <summary>
    /// 지정된 프로필로 엔티티 Qos를 설정합니다.
    /// </summary>
    /// <param name="profile">프로필</param>
    /// <returns>설정 성공하면 true, 실패하면 false</returns>
    public bool SetQos(string profile)
    {
        // Whitespace-only names are rejected here as well, so "  " throws instead of reaching
        // GetEntityQos.
        if (string.IsNullOrWhiteSpace(profile))
        {
            throw new ArgumentNullException(nameof(profile), "Profile name cannot be null or empty.");
        }

        // The try covers both the profile lookup and the assignment, so an unknown profile and a
        // rejected Qos both end as a logged false.
        try
        {
            // The pattern fails on a null result, which becomes the InvalidOperationException
            // below and is then caught and logged like any other failure.
            if (GetEntityQos(profile) is not TEntityQos qos)
            {
                throw new InvalidOperationException($"Failed to get QoS for profile: {profile}");
            }

            Qos = qos;
            return true;
        }
        catch (Exception ex)
        {
            WriteExceptionLog("Failed to set QoS from profile " + profile + ": " + ex.Message, ex);
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The status definitions (Resources/Status) by id, and the factory for status instances. A status
/// is written "ID/value" (e.g. "MAX_MP/20", the form StatusInstance.ToMetadata writes); "ID" alone
/// has the value 0. Ids are matched without case.
/// </summary>
public static class StatusDatabase
{
    private static Dictionary<string, StatusEntity> statusDictionary;

    public static void Initialize()
    {
        statusDictionary = new Dictionary<string, StatusEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (StatusEntity entity in Resources.LoadAll<StatusEntity>("Status"))
        {
            if (string.IsNullOrEmpty(entity.id))
            {
                Debug.LogError($"{entity}에 아이디가 비어있음");
                continue;
            }
            if (statusDictionary.ContainsKey(entity.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", entity, entity.id, statusDictionary[entity.id]));
                continue;
            }
            statusDictionary.Add(entity.id, entity);
        }

        // 모드 스테이터스 데이터베이스 로드
        BratavexModAPI.LoadModStatusDatabase();
    }

    public static void Destroy()
    {
        statusDictionary = null;
    }

    /// <summary>
    /// The definition with this id, or null.
    /// </summary>
    public static StatusEntity GetStatusEntity(string id)
    {
        if (statusDictionary != null && id != null && statusDictionary.TryGetValue(id.Trim(), out StatusEntity entity))
        {
            return entity;
        }
        return null;
    }

    /// <summary>
    /// A new instance from "ID/value" or "ID"; null (logged) for an unknown id or a bad value.
    /// </summary>
    public static StatusInstance CreateStatusEntity(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            Debug.LogError("빈 스테이터스 문자열");
            return null;
        }

        string[] parts = status.Split('/');
        int value = 0;
        if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out value))
        {
            Debug.LogError($"스테이터스 값 해석 실패 : {status}");
            return null;
        }
        return CreateStatusEntity(parts[0], value);
    }

    /// <summary>
    /// A new instance of the status with this id and value; null (logged) for an unknown id.
    /// </summary>
    public static StatusInstance CreateStatusEntity(string id, int value)
    {
        StatusEntity entity = GetStatusEntity(id);
        if (entity == null)
        {
            Debug.LogError($"스테이터스를 찾을 수 없음 : {id}");
            return null;
        }
        return new StatusInstance(entity, value);
    }

}

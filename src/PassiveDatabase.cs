using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Passives (Resources/Passive) by id, in load order.
/// </summary>
public static class PassiveDatabase
{
    private static Dictionary<ulong, PassiveEntity> passiveDictionary;
    private static List<PassiveEntity> passiveList;

    public static void Initialize()
    {
        passiveDictionary = new Dictionary<ulong, PassiveEntity>();
        passiveList = new List<PassiveEntity>();
        foreach (PassiveEntity passive in Resources.LoadAll<PassiveEntity>("Passive"))
        {
            Add(passive, false);
        }

        // 모드 패시브 데이터베이스 로드
        BratavexModAPI.LoadModPassiveDatabase();
    }

    private static bool Add(PassiveEntity passive, bool fromMod)
    {
        if (passiveDictionary.ContainsKey(passive.id))
        {
            if (fromMod)
            {
                Debug.LogWarning($"[BratavexMod] Passive Register: id {passive.id} already exists, use Modify()");
            }
            else
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", passive, passive.id, passiveDictionary[passive.id]));
            }
            return false;
        }
        passiveDictionary.Add(passive.id, passive);
        passiveList.Add(passive);
        return true;
    }

    public static void Destroy()
    {
        passiveDictionary = null;
        passiveList = null;
    }

    public static PassiveEntity Find(ulong id)
    {
        if (passiveDictionary != null && passiveDictionary.TryGetValue(id, out PassiveEntity passive))
        {
            return passive;
        }
        return null;
    }

    public static List<PassiveEntity> GetAll()
    {
        return new List<PassiveEntity>(passiveList);
    }

    // 모드 등에서 패시브를 등록합니다. 이미 존재하는 ID가 있으면 경고 후 무시합니다.
    public static void Register(PassiveEntity passive)
    {
        if (passive == null)
        {
            Debug.LogWarning("[BratavexMod] Passive Register: passive is null");
            return;
        }
        if (Add(passive, true))
        {
            Debug.Log($"[BratavexMod] Passive registered: {passive.id}");
        }
    }

    // 기존 패시브의 필드를 수정합니다.
    public static void Modify(ulong id, Action<PassiveEntity> modifier)
    {
        if (passiveDictionary.TryGetValue(id, out PassiveEntity passive))
        {
            try
            {
                modifier.Invoke(passive);
            }
            catch (Exception e)
            {
                Debug.LogError($"[BratavexMod] Passive Modify {id} failed: {e}");
            }
        }
        else
        {
            Debug.LogWarning($"[BratavexMod] Passive Modify: id {id} not found");
        }
    }
}

/*
 * Mirrors a player's effect icons as UI objects driven by avatar events. On creation it looks up a
 * prefab by id in EffectHUDDatabase, instantiates it under the boon or condition zone according to
 * its effect type, and registers it by name. Later events address icons by that name to set a
 * value or fill amount, to flash them, or to destroy them. Each tracked icon sits in
 * instantiatedHUDs and also in instantiatedBoons or instantiatedConditions, and the counts of
 * those two decide whether each zone is shown.
 */
using System;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

public class UI_PlayerEffectHUD : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// All tracked icons keyed by name; the two dictionaries below split the same objects by type
    /// and only hold references, so destruction goes through this one.
    /// </summary>
    Dictionary<string, UI_EffectHUD_Basic> instantiatedHUDs = new Dictionary<string, UI_EffectHUD_Basic>();
    Dictionary<string, UI_EffectHUD_Basic> instantiatedBoons = new Dictionary<string, UI_EffectHUD_Basic>();
    Dictionary<string, UI_EffectHUD_Basic> instantiatedConditions = new Dictionary<string, UI_EffectHUD_Basic>();

    UnitAvatar playerAvatar;

    public RectTransform boonZone;
    public RectTransform conditionZone;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        if (!playerAvatar)
            return;

        // Removes icons left from any earlier player before subscribing.
        ClearInstantiatedHUDs();

        playerAvatar.OnEffectHUDCreated += OnEffectHUDCreated;
        playerAvatar.OnEffectHUDDestroyed += OnEffectHUDDestroyed;
        playerAvatar.OnEffectHUDSetValue += OnEffectHUDSetValue;
        playerAvatar.OnEffectHUDSetFillAmount += OnEffectHUDSetFillAmount;
        playerAvatar.OnEffectHUDFlash += OnEffectHUDFlash;
    }
    public void Disconnect()
    {
        // Runs before the null check so icons are removed even when no avatar is connected.
        ClearInstantiatedHUDs();

        if (!playerAvatar)
            return;

        playerAvatar.OnEffectHUDCreated -= OnEffectHUDCreated;
        playerAvatar.OnEffectHUDDestroyed -= OnEffectHUDDestroyed;
        playerAvatar.OnEffectHUDSetValue -= OnEffectHUDSetValue;
        playerAvatar.OnEffectHUDSetFillAmount -= OnEffectHUDSetFillAmount;
        playerAvatar.OnEffectHUDFlash -= OnEffectHUDFlash;
        playerAvatar = null;
    }


    void ClearInstantiatedHUDs()
    {
        // With nothing tracked it returns early and skips the zone refresh.
        if (instantiatedHUDs.Count <= 0)
            return;

        foreach (var item in instantiatedHUDs.Values)
        {
            if (item)
            {
                Destroy(item.gameObject);
            }
        }
        instantiatedHUDs.Clear();
        instantiatedBoons.Clear();
        instantiatedConditions.Clear();
        RefreshBoonAndConditionZone();
    }

    void OnEffectHUDCreated(string id, string name)
    {
        var target = EffectHUDDatabase.FindHUDById(id);
        if (target == null)
        {
            Debug.Log("!! HUD Entity = " + id + "를 찾을 수 없습니다 !!");
            return;
        }

        // A second create with a name already in use is ignored, so the first icon stays.
        if (instantiatedHUDs.ContainsKey(name))
            return;

        GameObject newObj = Instantiate(target.hudPrefab);
        newObj.name = name;

        if (newObj.TryGetComponent(out UI_EffectHUD_Basic uI_EffectHUD))
        {
            instantiatedHUDs.Add(name, uI_EffectHUD);

            if (uI_EffectHUD.effectType == UI_EffectHUD_Basic.EType.Boon)
            {
                newObj.transform.SetParent(boonZone, false);
                instantiatedBoons.Add(name, uI_EffectHUD);
            }
            else
            {
                newObj.transform.SetParent(conditionZone, false);
                instantiatedConditions.Add(name, uI_EffectHUD);
            }

            // Icons flagged firstSibling are moved to the front of their zone's child order.
            if (uI_EffectHUD.firstSibling)
            {
                uI_EffectHUD.transform.SetAsFirstSibling();
            }
        }

        RefreshBoonAndConditionZone();
    }

    void OnEffectHUDDestroyed(string name)
    {
        // Subset entries are removed before the main check so the zone counts stay correct.
        if (instantiatedBoons.ContainsKey(name))
        {
            instantiatedBoons.Remove(name);
        }
        if (instantiatedConditions.ContainsKey(name))
        {
            instantiatedConditions.Remove(name);
        }

        if (!instantiatedHUDs.ContainsKey(name))
            return;

        Destroy(instantiatedHUDs[name].gameObject);
        instantiatedHUDs.Remove(name);

        RefreshBoonAndConditionZone();
    }

    /// <summary>
    /// Events for untracked names are ignored, here and in the two handlers below.
    /// </summary>
    void OnEffectHUDSetValue(string name, string value)
    {
        if (!instantiatedHUDs.ContainsKey(name))
            return;

        instantiatedHUDs[name].SetValue(value);
    }

    void OnEffectHUDSetFillAmount(string name, float ratio)
    {
        if (!instantiatedHUDs.ContainsKey(name))
            return;

        instantiatedHUDs[name].SetFillAmount(ratio);
    }

    void OnEffectHUDFlash(string name)
    {
        if (!instantiatedHUDs.ContainsKey(name))
            return;

        instantiatedHUDs[name].ResetAlpha();
    }

    public void RefreshBoonAndConditionZone()
    {
        boonZone.gameObject.SetActive(instantiatedBoons.Count > 0);
        conditionZone.gameObject.SetActive(instantiatedConditions.Count > 0);
    }
}

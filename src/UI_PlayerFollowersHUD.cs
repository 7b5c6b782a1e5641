/*
 * Keeps one companion icon per follower of the connected player, instantiated as children of this
 * object and keyed by the follower's UnitAvatar. Connect clears old icons and subscribes
 * OnFollowerUpdated to the avatar's followers sync list callback. Disconnect unsubscribes, drops
 * the avatar and clears the icons again.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class UI_PlayerFollowersHUD : UIBase  , IUIPlayerSettable
{
    [Space(5f)]
    public UI_CompanionHUD companionHUDPrefab;
    Dictionary<UnitAvatar, UI_CompanionHUD> instantiatedHUDs = new Dictionary<UnitAvatar, UI_CompanionHUD>();
    UnitAvatar playerAvatar;

    public void Connect(GameObject playerObject)
    {
        Clear();

        playerAvatar = playerObject.GetComponent<UnitAvatar>();
        playerAvatar.followers.Callback += OnFollowerUpdated;
    }
    /// <summary>
    /// Needs a prior Connect, since it dereferences playerAvatar without a null check.
    /// </summary>
    public void Disconnect()
    {
        playerAvatar.followers.Callback -= OnFollowerUpdated;
        playerAvatar = null;

        Clear();
    }

    void AddFollowerIcon(UnitAvatar follower)
    {
        if (follower == null)
            return;

        // Adding a follower that already has an icon destroys the old one and overwrites the
        // entry, keeping one icon per follower.
        if (instantiatedHUDs.TryGetValue(follower, out UI_CompanionHUD hud) && hud)
        {
            Destroy(hud.gameObject);
        }

        var newObj = Instantiate(companionHUDPrefab, transform);
        newObj.Connect(follower);
        instantiatedHUDs[follower] = newObj;
    }
    void RemoveFollowerIcon(UnitAvatar follower)
    {
        if (follower == null)
            return;

        if (instantiatedHUDs.TryGetValue(follower, out UI_CompanionHUD hud))
        {
            if (hud)
            {
                Destroy(hud.gameObject);
            }
            instantiatedHUDs.Remove(follower);
        }
    }
    void Clear()
    {
        foreach (var item in instantiatedHUDs.Values)
        {
            if (item)
            {
                Destroy(item.gameObject);
            }
        }
        instantiatedHUDs.Clear();
    }
}

/*
 * Drives the starting fountain's one-time tutorial popup and its dimension pocket panel. Update
 * holds the popup back while a control stack, blocking panel, screen fade, loading screen or
 * cutscene is active, then counts down popupDelayTimer and opens the multi-image message box. The
 * save flag that gates the popup is cleared only when the player confirms. OpenUI rebuilds the
 * saved pocket contents from indexed save keys, filters unlocked charms down to those that fit,
 * and hands both lists to the panel.
 */
using UnityEngine;
using System.Collections.Generic;

public class StartingFountain : MonoBehaviour
{
    [Header("Tutorial")]
    public RectTransform[] popupImagePrefabs = new RectTransform[0];
    public RectTransform[] popupTextPrefabs = new RectTransform[0];
    public LocalizedString popupTitle;

    Timer popupDelayTimer = new Timer(3);
    bool showPopup = false;

    void Update()
    {
        if (UIManager.Instance.CurrentControlStack != null)
            return;

        // showPopup latches once the countdown finishes, so these checks stop for this object's
        // lifetime whether or not the popup was actually shown.
        if (showPopup == false)
        {
            if (UIManager.Instance.GetElement<UI_BossPanel>().IsOpened)
                return;

            if (UIManager.Instance.GetElement<UI_EmptyPanel>().IsOpened)
                return;

            if (UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().IsOpened)
                return;

            if (ScreenFader.Instance == null || ScreenFader.Instance.IsFading || GameCamera.Instance.Observer.loadingScreenType != Loadingscreen.Type.None)
                return;

            if (CutScenePlayer.Current == null && !UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().IsOpened)
            {
                if (popupDelayTimer.Update(Time.deltaTime))
                {
                    // The flag defaults to true on a fresh save, so the popup reappears each time
                    // until the player confirms, which writes false and saves at once.
                    if (SaveManager.Current.GetBool("StartingFountain", true) == true)
                        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(popupTitle.ToString(), popupImagePrefabs, popupTextPrefabs, () =>
                        {
                            SaveManager.Current.SetBool("StartingFountain", false);
                            SaveManager.Save(true);
                        });

                    showPopup = true;
                }
            }
        }
    }

    public void OpenUI(GameObject actor)
    {
        PlayerAvatar player = actor.GetComponent<PlayerAvatar>();
        if (player && player.Inventory && player.Inventory.dimensionPocket > 0)
        {
            int savedPocketCount = SaveManager.Current.GetInt("DimensionPocketCount", 0);
            List<ItemMetadata> savedPocketItems = new List<ItemMetadata>();
            for (int i = 0; i < savedPocketCount; i++)
            {
                int instanceId = SaveManager.Current.GetInt($"DimensionPocket{i}_InstanceID", -1);
                int entityId = SaveManager.Current.GetInt($"DimensionPocket{i}_EntityID", -1);
                int quantity = SaveManager.Current.GetInt($"DimensionPocket{i}_Quantity", 1);

                // Slots whose entity id was never written read back as -1 and are dropped, and a
                // missing quantity counts as 1 before being narrowed to sbyte.
                if (entityId >= 0) savedPocketItems.Add(new ItemMetadata(instanceId, entityId, (sbyte)quantity));
            }

            var pocketableItems = new List<ItemMetadata>();
            foreach (int id in player.spawner.unlockedCharms)
            {
                ItemEntity item = ItemDatabase.FindItemById(id);
                int capacity = UI_DimensionPocketPanel.GetCapacity(item.rarity);
                // A charm is offered only if its rarity's capacity fits the player's pocket size
                // and it is neither excluded from rewards nor dual.
                if (capacity <= player.Inventory.dimensionPocket && !item.cannotBeReward && !item.isDual)
                    pocketableItems.Add(new ItemMetadata(-1, id, 1));
            }
            UIManager.Instance.GetElement<UI_DimensionPocketPanel>().Open(player, player.Inventory.dimensionPocket, savedPocketItems, pocketableItems, (p, items) =>
            {
                p.localDataStorage.SetDimensionPocket(items);
            });
        }
    }
}

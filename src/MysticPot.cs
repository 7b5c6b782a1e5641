using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A pot that mixes charms into a new one. Interacting opens the mix panel and the inventory in
/// pot mode; the player's picks are kept here (locally) until mixed or cleared. The pot breaks
/// after maxUseCount mixes.
/// </summary>
public class MysticPot : NetworkAreaProp
{
    public Interactable interactable;
    public FMODUnity.StudioEventEmitter openSound;

    [Header("Mix")]
    public int maxUseCount = 3;
    public int maxSelectedItems = 2;

    [SyncVar]
    public int usedCount;

    public int NetworkusedCount
    {
        get => usedCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedCount, 2uL, null);
    }

    private readonly List<NewItemOwnInstance> selectedItems = new List<NewItemOwnInstance>();

    public List<NewItemOwnInstance> SelectedItems => selectedItems;

    public event Action OnUpdateSelectedItems;

    private void Awake()
    {
        interactable.OnInteraction += HandleInteraction;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= HandleInteraction;
    }

    private void HandleInteraction(GameObject actor)
    {
        if (actor != GameCamera.Instance.Observer.gameObject || IsFullyUsed())
            return;

        if (openSound)
            openSound.Play();

        ClearSelectedItems();

        var inventoryPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        inventoryPanel.MysticPotBinding = this;
        inventoryPanel.Open();
        inventoryPanel.SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.MysticPot);
        // The pot panel shares the inventory's control, so charms can still be picked in it.
        UIManager.Instance.GetElement<UI_MysticPotPanel>().ControlCombine(inventoryPanel);
        UIManager.Instance.GetElement<UI_MysticPotPanel>().Open(this);
    }

    public bool IsFullyUsed()
    {
        return usedCount >= maxUseCount;
    }

    /// <summary>
    /// Picks an item, or puts it back when it is already picked (same instance). Nothing is added
    /// past maxSelectedItems.
    /// </summary>
    public void SetSelectedItem(NewItemOwnInstance item)
    {
        if (item == null)
            return;

        int index = selectedItems.FindIndex(selected => selected.InstanceID == item.InstanceID);
        if (index >= 0)
        {
            selectedItems.RemoveAt(index);
        }
        else if (selectedItems.Count < maxSelectedItems)
        {
            selectedItems.Add(item);
        }
        else
        {
            return;
        }

        OnUpdateSelectedItems?.Invoke();
    }

    public void ClearSelectedItems()
    {
        if (selectedItems.Count == 0)
            return;

        selectedItems.Clear();
        OnUpdateSelectedItems?.Invoke();
    }

    /// <summary>
    /// Counts one mix.
    /// </summary>
    public void Use()
    {
        // Counted locally at once so IsFullyUsed right after reflects this mix.
        if (isServer)
            ServerUse();
        else
        {
            usedCount++;
            CmdUse();
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdUse()
    {
        ServerUse();
    }

    [Server]
    private void ServerUse()
    {
        if (IsFullyUsed())
            return;

        NetworkusedCount = usedCount + 1;
        if (IsFullyUsed())
        {
            NetworkisMapElementUsed = true;
        }
    }
}

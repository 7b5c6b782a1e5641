using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// An altar that raises a charm's level by one. Interacting opens the inventory in enchant mode
/// bound to this altar; each enchant uses the altar once until it is used up.
/// </summary>
public class AltarOfEnchant : NetworkAreaProp, IRandomID
{
    public Interactable interactable;
    public FMODUnity.StudioEventEmitter openSound;
    public FMODUnity.StudioEventEmitter noItemSound;

    [Header("Enchant")]
    public int maxUseCount = 1;
    public LocalizedString noCharmString = new LocalizedString("SystemMessage_NoCharmToEnchant");

    [SyncVar]
    public int usedCount;

    public int NetworkusedCount
    {
        get => usedCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedCount, 2uL, null);
    }

    public int RandomID { get; private set; }

    public bool IsFullyUsed => usedCount >= maxUseCount;

    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    private void Awake()
    {
        interactable.OnInteraction += HandleInteraction;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= HandleInteraction;
    }

    private void Update()
    {
        if (interactable.enabled == IsFullyUsed)
        {
            interactable.enabled = !IsFullyUsed;
        }
    }

    /// <summary>
    /// Only the locally observed player opens the panel.
    /// </summary>
    private void HandleInteraction(GameObject actor)
    {
        if (actor != GameCamera.Instance.Observer.gameObject || IsFullyUsed)
            return;

        var unit = actor.GetComponent<UnitAvatar>();
        if (!unit.Inventory.HasAnyItemOfType(EItemType.Charm))
        {
            if (noItemSound)
                noItemSound.Play();

            UIManager.Instance.GetElement<UI_SystemMessage>().Open(noCharmString.ToString(), 2.75f, false);
            return;
        }

        if (openSound)
            openSound.Play();

        var panel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        panel.EnchantBinding = this;
        panel.Open();
        panel.SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.Enchant);
    }

    /// <summary>
    /// Counts one enchant. Returns true when this use exhausts the altar, which ends the enchant
    /// mode.
    /// </summary>
    public bool Use()
    {
        bool exhausted = usedCount + 1 >= maxUseCount;

        if (isServer)
            ServerUse();
        else
            CmdUse();

        return exhausted;
    }

    [Command(requiresAuthority = false)]
    private void CmdUse()
    {
        ServerUse();
    }

    [Server]
    private void ServerUse()
    {
        if (IsFullyUsed)
            return;

        NetworkusedCount = usedCount + 1;
        if (IsFullyUsed)
        {
            NetworkisMapElementUsed = true;
        }
    }
}

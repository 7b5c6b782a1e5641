using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// A held potion. The controller starts the drink after the cancel window, stops it when the drink
/// time is over and then calls Drink, which applies the PotionEffect on the same object.
/// </summary>
public class WieldingPotion : WieldingItem
{
    [Header("Drink")]
    public float potionDrinkingTime = 0.5f;
    public StudioEventEmitter drinkSoundEvent;

    public bool IsDrinking { get; private set; }

    [Server]
    public void StartDrink()
    {
        IsDrinking = true;
        RpcStartDrink();
    }

    [Server]
    public void StopDrink()
    {
        IsDrinking = false;
    }

    /// <summary>
    /// Applies the potion to the controller's avatar. shouldDecreaseItem tells the controller to use
    /// up the drunk instance.
    /// </summary>
    [Server]
    public void Drink(out bool shouldDecreaseItem, int instanceID)
    {
        shouldDecreaseItem = false;

        var avatar = Controller ? Controller.Avatar : null;
        if (!avatar)
        {
            return;
        }

        var effect = GetComponent<PotionEffect>();
        if (effect)
        {
            effect.CreateEffect_OnDrink(avatar);
            RpcCreateDrinkVisual(effect, avatar.transform.position);
        }

        Debug.Log($"포션 마심 : entity {entityID}, instance {instanceID}");
        avatar.ReceivePotionDrinkEvent(effect);
        shouldDecreaseItem = true;
    }

    [ClientRpc]
    private void RpcStartDrink()
    {
        if (drinkSoundEvent)
        {
            drinkSoundEvent.Play();
        }
    }

    [ClientRpc]
    private void RpcCreateDrinkVisual(PotionEffect effect, Vector3 position)
    {
        if (effect)
        {
            effect.CreateDrinkVisual(position);
        }
    }
}

/*
 * Runs a one-time gate with two doors, one paid in gold and one in sapphire. Paying at either door
 * powers every IPower under that door and sets the synced isPaid, which disables both doors. On
 * the interacting client, a handler shows a yes/no box with the price, checks the cost locally,
 * then runs the server logic directly on the host or through a command otherwise. Gold is deducted
 * on the server with SubMoney after a second check. Sapphire is spent on the client by adding to
 * sapphireUseInRun before the server call.
 */
using UnityEngine;
using Mirror;

public class CostChoiceGate : NetworkBehaviour
{
    public Interactable goldDoorInteractable;
    public Interactable sapphireDoorInteractable;

    public LocalizedString goldDoorInteractionMessage = new LocalizedString("");
    public LocalizedString sapphireDoorInteractionMessage = new LocalizedString("");

    public LocalizedString notEnoughGoldMessage = new LocalizedString("");
    public LocalizedString notEnoughSapphireMessage = new LocalizedString("");

    public int goldCost;
    public int sapphireCost;

    public LocalizedString goldPrice = new LocalizedString("");
    public LocalizedString sapphirePrice = new LocalizedString("");

    /// <summary>
    /// Synced so every client's interaction check and confirmation callback see the paid state set
    /// on the server.
    /// </summary>
    [SyncVar] public bool isPaid;

    /// <summary>
    /// Built once in Awake from the costs, so changing goldCost or sapphireCost later does not
    /// change the displayed price.
    /// </summary>
    Loc.KeywordValue[] goldPriceKeywordValues;
    Loc.KeywordValue[] sapphirePriceKeywordValues;

    void Awake()
    {
        // Both interactables must be assigned before Awake; each event is removed again in
        // OnDestroy.
        goldDoorInteractable.OnInteraction += HandleGoldDoorInteraction;
        goldDoorInteractable.InteractionString += GetGoldDoorInteractionString;
        goldDoorInteractable.CheckInteractable += CheckPaid;

        sapphireDoorInteractable.OnInteraction += HandleSapphireDoorInteraction;
        sapphireDoorInteractable.InteractionString += GetSapphireDoorInteractionString;
        sapphireDoorInteractable.CheckInteractable += CheckPaid;

        goldPriceKeywordValues = new Loc.KeywordValue[] { new Loc.KeywordValue("PRICE", goldCost.ToString()) };
        sapphirePriceKeywordValues = new Loc.KeywordValue[] { new Loc.KeywordValue("PRICE", sapphireCost.ToString()) };
    }

    void OnDestroy()
    {
        goldDoorInteractable.OnInteraction -= HandleGoldDoorInteraction;
        goldDoorInteractable.InteractionString -= GetGoldDoorInteractionString;
        goldDoorInteractable.CheckInteractable -= CheckPaid;

        sapphireDoorInteractable.OnInteraction -= HandleSapphireDoorInteraction;
        sapphireDoorInteractable.InteractionString -= GetSapphireDoorInteractionString;
        sapphireDoorInteractable.CheckInteractable -= CheckPaid;
    }

    /// <summary>
    /// Returns true while unpaid, so both doors stay interactable until either one is paid.
    /// </summary>
    bool CheckPaid()
    {
        return !isPaid;
    }

    string GetGoldDoorInteractionString()
    {
        // With goldCost 100, the PRICE keyword in the gold price text becomes "100".
        return Loc.Convert(goldPrice.ToString(), goldPriceKeywordValues);
    }

    string GetSapphireDoorInteractionString()
    {
        return Loc.Convert(sapphirePrice.ToString(), sapphirePriceKeywordValues);
    }

    void HandleGoldDoorInteraction(GameObject actor)
    {
        if(actor.TryGetComponent(out PlayerAvatar player))
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(goldDoorInteractionMessage.ToString(), goldPriceKeywordValues), () =>
            {
                // The callback runs only after the player confirms, so isPaid is checked again in
                // case the gate was paid while the box was open.
                if(isPaid)
                {
                    return;
                }
                // This client-side check only picks the message; the server checks the money again
                // before deducting.
                if(player.Money < goldCost)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughGoldMessage.ToString());
                    return;
                }

                if(isServer)
                {
                    ServerHandleGoldDoorInteraction(player);
                }
                else
                {
                    CmdHandleGoldDoorInteraction(player);
                }
            });
        }
    }

    void HandleSapphireDoorInteraction(GameObject actor)
    {
        if(actor.TryGetComponent(out PlayerAvatar player))
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(sapphireDoorInteractionMessage.ToString(), sapphirePriceKeywordValues), () =>
            {
                if(isPaid)
                {
                    return;
                }
                bool succeed = false;
                // Both PlayerLocalDataStorage and PlayerSpawner must be on the player; if either
                // is missing or the balance is short, succeed stays false and the shortage message
                // appears.
                if(player.TryGetComponent(out PlayerLocalDataStorage local))
                {
                    if(player.TryGetComponent(out PlayerSpawner spawner))
                    {
                        if(local.GetSapphire() >= sapphireCost)
                        {
                            // The sapphire is spent here on the client, before the server is asked
                            // to open the door.
                            local.sapphireUseInRun += sapphireCost;
                            succeed = true;
                        }
                    }
                }
                

                if(!succeed)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughSapphireMessage.ToString());
                    return;
                }

                if(isServer)
                {
                    ServerHandleSapphireDoorInteraction();
                }
                else
                {
                    CmdHandleSapphireDoorInteraction();
                }

                
            });
        }
    }

    /// <summary>
    /// requiresAuthority false lets any client send this; comparing the sender with the player's
    /// connection drops requests that name another client's player.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdHandleGoldDoorInteraction(PlayerAvatar player, NetworkConnectionToClient sender = null)
    {
        if(!player || player.connectionToClient != sender)
        {
            return;
        }
        ServerHandleGoldDoorInteraction(player);
    }

    [Command(requiresAuthority = false)]
    void CmdHandleSapphireDoorInteraction()
    {
        ServerHandleSapphireDoorInteraction();
    }

    [Server]
    void ServerHandleGoldDoorInteraction(PlayerAvatar player)
    {
        if(!player || isPaid)
        {
            return;
        }

        if(player.Money < goldCost)
        {
            return;
        }

        // The money is taken before the door is powered and isPaid is set, all in the same server
        // call.
        player.SubMoney(goldCost);

        // Every collider at the door's position that has an IPower is switched on as if by a
        // lever.
        foreach(var collider in Physics2D.OverlapPointAll(goldDoorInteractable.transform.position))
        {
            if(collider.transform.TryGetComponent(out IPower power))
            {
                power.SetPowerByLever(true);
            }
        }

        isPaid = true;
    }

    [Server]
    void ServerHandleSapphireDoorInteraction()
    {
        if(isPaid)
        {
            return;
        }

        // No player is passed and nothing is deducted here; the cost was already spent on the
        // client.
        foreach(var collider in Physics2D.OverlapPointAll(sapphireDoorInteractable.transform.position))
        {
            if(collider.transform.TryGetComponent(out IPower power))
            {
                power.SetPowerByLever(true);
            }
        }

        isPaid = true;
    }
}

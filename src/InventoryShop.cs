/*
 * A networked prop that sells inventory storage for gold. On the server, OnStartServer decides
 * once whether it appears: the race must be at chapter 6 or later, and then a roll seeded by
 * RandomID must not exceed appearRate; otherwise the synced activated flag is cleared. On every
 * peer, Update hides the shop object and disables its Interactable once activated is false. An
 * interaction by a player opens a yes/no box, and confirming it checks money, applies the purchase
 * through the avatar and sets a local acquired flag that blocks further buys.
 */
using XNode;
using FMODUnity;
using Newtonsoft.Json;
using Mirror;
using UnityEngine;
using static TextHelper;
using System;
using UnityEngine.SceneManagement;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;

public class InventoryShop : NetworkBehaviour , IRandomID
{
    public LocalizedString notEnoughMoneyText = new LocalizedString("SystemMessage_NotEnoughMoney");
    public LocalizedString buyMessgeBoxText = new LocalizedString("");

    public LocalizedString acquireText = new LocalizedString("InventoryOrb_Acquire");


    [Header("shop Info")]
    public int price = 200;
    /// <summary>
    /// Amount shown in the messages and appended to the status name added on purchase.
    /// </summary>
    public short storage = 1;

    [Header("Random")]
    public float appearRate = 0.3f;

    [SyncVar]
    public bool activated=true;

    /// <summary>
    /// Local and not synced, so it blocks repeat purchases only on the peer that bought.
    /// </summary>
    bool acquired;
    public int RandomID { get; private set; }

    /// <summary>
    /// Must be set before OnStartServer for the seeded roll to use the intended id.
    /// </summary>
    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    public GameObject shopObject;
    public GameObject orbImage;
    public Interactable interactable;
    public GameObject acquireFxPrefab;
    public StudioEventEmitter acquireSound;
    public override void OnStartServer()
    {

        base.OnStartServer();
        bool rndSuccess = false;
        var dm = DungeonManager.Instance;
        if(dm && dm.Race && dm.Race.actualChapterNum>=6)
        {
            rndSuccess = true;
        }
        if (!rndSuccess)
        {
            this.activated = false;
            return;
        }
        // The same RandomID always yields the same roll. For example, a roll of 0.45 against 0.3
        // hides the shop.
        var rand = new System.Random(RandomID);
        if(rand.NextDouble() > appearRate)
        {
            this.activated = false;
            return;
        }
    }


    private void Awake()
    {
        interactable.OnInteraction += HandleIneraction;
    }


    private void Update()
    {
        if (!activated)
        {
            // SetActive and enabled are only written while something is still visible, so hiding
            // happens once rather than every frame.
            if(interactable.enabled || shopObject.activeSelf)
            {
                shopObject.SetActive(false);
                interactable.enabled = false;
            }
        }
    }
    protected void OnDestroy()
    {
        interactable.OnInteraction -= HandleIneraction;
    }

    void HandleIneraction(GameObject obj)
    {
        if (acquired)
            return;
        if (obj.TryGetComponent<PlayerAvatar>(out var player))
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(buyMessgeBoxText.ToString(), new Loc.KeywordValue("GOLD", price.ToString()), new Loc.KeywordValue("STORAGE", storage.ToString())), () => {
                // Money is checked when the box is confirmed, not when it opens, so it reflects
                // the balance at that moment.
                if (player.Money < price)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyText.ToString(), 2f, false);
                    return;
                }

                acquired = true;
                interactable.enabled = false;
                orbImage.SetActive(false);
                SpriteFx.Pool.Spawn(acquireFxPrefab, transform.position, null).SetBodyYPos(orbImage.transform.localPosition.y);
                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.12f), 0.5f, EFlashScreenTImeType.SCALED);
                player.WriteLog(Loc.Convert(acquireText.ToString(), "STORAGE", storage.ToString(), true), Color.white);
                player.ShowDamageParticle(transform.position, $"<sprite=\"Keyword\" name=Inventory> +{storage}", Color.white);
                // With storage 1 the status name is "INVENTORY_SLOT/1".
                player.CmdAddOrphanedStatusInstance("INVENTORY_SLOT/" + storage.ToString());
                player.SubMoney(price);
                if(acquireSound)
                    acquireSound.Play();
            }
            );
        }
    }
}

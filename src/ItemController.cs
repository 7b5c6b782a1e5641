/*
 * Runs an avatar's quick-slot item use over the network. Input from the owning client goes to the
 * server through a command, or straight to the server path on the host. The server rebuilds
 * quickSlotTable whenever the inventory reports a change, keeps SelectedQuickSlotIdx inside that
 * table, and spawns the wielded item. Potions then go through a timed state machine in Update;
 * scrolls and throws are driven by animation event methods. Client RPCs keep the hand sprite, the
 * drinking animator bool and the quick-slot UI in step with the server.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

public class ItemController : NetworkBehaviour, IAvatarStuckModule
{
  /// <summary>
  /// Filled only by BuildQuickSlotOnServer: potion storage entries first, then general inventory
  /// entries, in slot order.
  /// </summary>
  public readonly SyncList<QuickSlot> quickSlotTable = new SyncList<QuickSlot>();
  /// <summary>
  /// Index into quickSlotTable, or -1 when the table is empty; the server keeps it in range after
  /// every rebuild or step.
  /// </summary>
  [SyncVar] public int SelectedQuickSlotIdx = -1;

  [Header("Quick Slot")]
  public StudioEventEmitter selectQuickSlotEvent;

  [Header("Aim")]
  public bool changeControllerDirection;

  [Header("Potion")]
  private readonly float potionDrinkingSlow = 0.4f;

  /// <summary>
  /// Set by key-up during the cancellable phase; read once when the cancel timer reports that phase
  /// over.
  /// </summary>
  private bool potionCancelRequest;
  private Timer potionCancelTimer = new Timer(0.33f);
  private Timer potionDrinkTimer = new Timer(0.5f);
  private int potionDrinkState = -1; // -1:None, 0:Cancellable, 1:Drinking, 2:Done

  [Header("Shoulder")]
  public WeaponShoulder shoulder;

  // Where the avatar aims (the server follows its aim object); a scroll is used there.
  public Vector2 AimedPosition => Avatar.AimedPosition;
  /// <summary>
  /// Only the shoulder's vertical offset is added; x and z stay at the avatar's own position.
  /// </summary>
  public Vector3 CenterPosition => transform.position + new Vector3(0, shoulder.Position.y);
  public bool IsAttacking => isActionAnimationRunning.IsTrue() || isThrowAnimationRunning.IsTrue();
  /// <summary>
  /// Selection is refused while either animation flag is raised or the avatar cannot move.
  /// </summary>
  public bool CanSelect => !IsAttacking && Avatar.CanMove;

  public Transform itemContainer;
  public SpriteRenderer itemRenderer;
  [SyncVar] public WieldingItem currentWieldingItem;

  [Header("Animation")]
  public Transform swingFxPoint;
  public Animator animator;
  public int throwingItemDamagePercent = 100;
  public NestedBoolean isActionAnimationRunning = NestedBoolean.Default;
  public NestedBoolean isThrowAnimationRunning = NestedBoolean.Default;
  private bool isAnimationBinding;

  public event Action<QuickSlot, bool> OnQuickSlotSelectedClientside;
  public event Action<WieldingPotion> OnDrinkPotionServerside;

  public UnitAvatar Avatar { get; private set; }

  public override void OnStartServer()
  {
    base.OnStartServer();
    // Any inventory change on the server rebuilds the quick slots; this is unsubscribed again in
    // OnStopServer.
    Avatar.Inventory.OnItemUpdatedForServer += BuildQuickSlotOnServer;
  }

  public override void OnStopServer()
  {
    base.OnStopServer();
    Avatar.Inventory.OnItemUpdatedForServer -= BuildQuickSlotOnServer;
  }

  private void Awake()
  {
    // Avatar is taken here in Awake, so the server start and stop handlers can rely on it.
    Avatar = GetComponent<UnitAvatar>();
  }

  [ServerCallback]
  private void Update()
  {
    if (!NetworkServer.active) return;

    // Potion flow: 0 waits out the cancel window, 1 waits out the drink time with the slow
    // applied, 2 closes the animation on the next frame.
    if (potionDrinkState == 0)
    {
      if (potionCancelTimer.Update(Time.deltaTime))
      {
        if (potionCancelRequest)
        {
          // A cancel in the window undoes the wield on every client and destroys the spawned item
          // before any slow is applied.
          RpcWieldItem(-1);
          RpcDrinkPotionAnimation(false);
          EndActionAnimation();
          potionDrinkState = -1;

          if (currentWieldingItem)
          {
            NetworkServer.Destroy(currentWieldingItem.gameObject);
            currentWieldingItem = null;
          }
        }
        else
        {
          Avatar.moveSpeedMultiplier -= potionDrinkingSlow;
          potionDrinkState = 1;

          if (currentWieldingItem is WieldingPotion potion)
          {
            potion.StartDrink();
            // The drink time comes from the potion itself; any other wielded item falls back to
            // one second.
            potionDrinkTimer.time = potion.potionDrinkingTime;
          }
          else
          {
            potionDrinkTimer.time = 1f;
          }
        }
      }
    }
    else if (potionDrinkState == 1)
    {
      if (potionDrinkTimer.Update(Time.deltaTime))
      {
        if (currentWieldingItem is WieldingPotion potion)
          potion.StopDrink();

        DrinkPotionAnimation();
        potionDrinkState = 2;
        // The slow is restored in the same step that leaves state 1, which keeps the add and
        // subtract paired.
        Avatar.moveSpeedMultiplier += potionDrinkingSlow;
      }
    }
    else if (potionDrinkState == 2)
    {
      // State 2 lasts one frame, so DrinkPotionAnimation's RpcWieldItem(-1) is sent before the
      // animator bool is cleared.
      RpcDrinkPotionAnimation(false);
      EndActionAnimation();
      potionDrinkState = -1;
    }
  }

  /// <summary>
  /// Resets everything an item use may have started: animation flags, animator triggers, the
  /// sprite, the potion state and the spawned item.
  /// </summary>
  public void CancelAction()
  {
    if (isActionAnimationRunning.IsTrue()) isActionAnimationRunning.SetValue(false);
    if (isThrowAnimationRunning.IsTrue()) isThrowAnimationRunning.SetValue(false);
    if (isAnimationBinding)
    {
      animator.SetTrigger(AnimHashContainer.Instance.StuckHash);
      animator.ResetTrigger(AnimHashContainer.Instance.ThrowHash);
      animator.ResetTrigger(AnimHashContainer.Instance.UseScrollHash);
      animator.SetBool("IsPotionDrinking", false);
    }
    RpcWieldItem(-1);
    RpcDrinkPotionAnimation(false);

    // Only state 1 has taken off the slow, so only it gives the slow back.
    if (potionDrinkState == 1)
    {
      Avatar.moveSpeedMultiplier += potionDrinkingSlow;

      if (currentWieldingItem is WieldingPotion potion)
        potion.StopDrink();
    }

    potionDrinkState = -1;
    potionCancelRequest = false;

    if (currentWieldingItem)
    {
      NetworkServer.Destroy(currentWieldingItem.gameObject);
      currentWieldingItem = null;
    }
  }

  public void UseItemKeyDown()
  {
    if (Avatar.IsDead)
      return;

    // The host runs the server path directly; other clients send a command that runs the same
    // method on the server.
    if (isServer)
      LocalUseItemKeyDown();
    else
      CmdUseItemKeyDown();
  }

  [Command]
  private void CmdUseItemKeyDown()
  {
    LocalUseItemKeyDown();
  }

  [Server]
  private void LocalUseItemKeyDown()
  {
    // With no quick slot selected there is nothing to use.
    if (SelectedQuickSlotIdx == -1)
      return;

    if (IsAttacking == false)
    {
      // The selected slot stores a linear inventory index, which is turned back into a position to
      // look up the live item.
      var itemPosition = Avatar.Inventory.IdxToPos(quickSlotTable[SelectedQuickSlotIdx].idx);
      var itemOwnInstance = Avatar.Inventory.FindItem(itemPosition);
      if (itemOwnInstance == null) return;

      // A potion whose prefab has a PotionEffect that refuses drinking is stopped here, before
      // anything spawns.
      if (itemOwnInstance.Entity.type == EItemType.Potion && itemOwnInstance.Entity.resourcePrefab &&
          itemOwnInstance.Entity.resourcePrefab.TryGetComponent(out PotionEffect potionEffect) && potionEffect.CanDrink() == false)
      {
        potionEffect.NoticeCantDrink();
        return;
      }

      if (itemOwnInstance.Entity.type == EItemType.Potion && IsHostilityBlockingPotion())
      {
        TargetNoticeHostilityCantUsePotion(connectionToClient);
        return;
      }

      // The item prefab is spawned under itemContainer with its local position and rotation reset,
      // then tied back to this controller and entity.
      var instance = Instantiate(itemOwnInstance.Entity.resourcePrefab, itemContainer.transform);
      instance.transform.localPosition = Vector3.zero;
      instance.transform.localEulerAngles = Vector3.zero;
      NetworkServer.Spawn(instance);
      currentWieldingItem = instance.GetComponent<WieldingItem>();
      currentWieldingItem.Controller = this;
      currentWieldingItem.entityID = itemOwnInstance.EntityID;

      RpcWieldItem(itemOwnInstance.EntityID);

      if (itemOwnInstance.Entity.type == EItemType.Potion)
      {
        BeginActionAnimation();
        RpcDrinkPotionAnimation(true);
        // Each new drink starts in the cancellable state with any earlier cancel request cleared.
        potionCancelRequest = false;
        potionDrinkState = 0;
      }
      else if (itemOwnInstance.Entity.type == EItemType.Scroll)
      {
        // The scroll is read out by its clip's UseScrollAnimation event.
        BeginActionAnimation();
        animator.SetTrigger(AnimHashContainer.Instance.UseScrollHash);
      }
    }
  }

  [Server]
  private bool IsHostilityBlockingPotion()
  {
    if (DungeonManager.Instance == null)
      return false;

    if (DungeonManager.Instance.hardModeEnvironment.ContainsKey("HOSTILITY") == false)
      return false;

    var playerAvatar = Avatar as PlayerAvatar;
    var floorGuid = playerAvatar != null ? playerAvatar.currentFloorGuid : null;
    if (string.IsNullOrEmpty(floorGuid))
      return false;

    var floor = FloorGenerator.FindByGuid(floorGuid);
    if (floor == null)
      return false;

    var bossSpawners = floor.GetComponentsInChildren<BossSpawner>(true);
    foreach (var bossSpawner in bossSpawners)
    {
      if (bossSpawner != null && bossSpawner.IsBossBattleInProgress)
        return true;
    }

    return false;
  }

  [TargetRpc]
  private void TargetNoticeHostilityCantUsePotion(NetworkConnectionToClient conn)
  {
    // The notice is shown for 2.5 seconds, and only when the localized text is not empty.
    var localized = new LocalizedString("HardModeShard_Hostility_Description").ToString();
    if (!string.IsNullOrEmpty(localized))
      UIManager.Instance.GetElement<UI_SystemMessage>().Open(localized, 2.5f, false);
  }

  public void UseItemKeyUp()
  {
    if (isServer)
      LocalUseItemKeyUp();
    else
      CmdUseItemKeyUp();
  }

  [Command]
  private void CmdUseItemKeyUp()
  {
    LocalUseItemKeyUp();
  }

  [Server]
  private void LocalUseItemKeyUp()
  {
    if (SelectedQuickSlotIdx == -1)
    {
      return;
    }

    // Releasing the key only matters during the cancellable phase; once drinking has started the
    // drink goes on.
    if (potionDrinkState == 0)
    {
      potionCancelRequest = true;
    }
  }

  [ClientRpc]
  private void RpcWieldItem(int itemID)
  {
    // Callers pass -1 to clear the hand; the sprite stays null unless an entity with a prefab
    // carrying a WieldingItem is found.
    Sprite item = null;

    var itemEntity = ItemDatabase.FindItemById(itemID);
    if (itemEntity && itemEntity.resourcePrefab)
    {
      var wieldingItem = itemEntity.resourcePrefab.GetComponent<WieldingItem>();
      if (wieldingItem)
      {
        item = wieldingItem.visual;
      }
    }

    itemRenderer.sprite = item;
  }

  [ClientRpc]
  private void RpcDrinkPotionAnimation(bool animValue)
  {
    animator.SetBool("IsPotionDrinking", animValue);
  }

  public void SelectNextQuickSlot(int axis)
  {
    if (isServer)
      LocalSelectNextQuickSlot(axis);
    else
      CmdSelectNextQuickSlot(axis);
  }

  [Command]
  private void CmdSelectNextQuickSlot(int axis)
  {
    LocalSelectNextQuickSlot(axis);
  }

  [Server]
  private void LocalSelectNextQuickSlot(int axis)
  {
    // The step wraps around the table. With 5 slots, index 4 and axis +1 gives 5 and wraps to 0;
    // index 0 and axis -1 gives 4. With a single slot, axis is ignored.
    if (quickSlotTable.Count == 0)
    {
      SelectedQuickSlotIdx = -1;
    }
    else if (quickSlotTable.Count == 1)
    {
      SelectedQuickSlotIdx = 0;
    }
    else
    {
      SelectedQuickSlotIdx = SelectedQuickSlotIdx + axis;
      if (SelectedQuickSlotIdx < 0)
      {
        SelectedQuickSlotIdx = quickSlotTable.Count - 1;
      }
      else if (SelectedQuickSlotIdx >= quickSlotTable.Count)
      {
        SelectedQuickSlotIdx = 0;
      }
    }

    if (SelectedQuickSlotIdx != -1)
    {
      // The select sound is asked for only when there is more than one slot to move between.
      RpcSelectQuickSlot(quickSlotTable[SelectedQuickSlotIdx], true, quickSlotTable.Count > 1);
    }
    else
    {
      RpcSelectQuickSlot(QuickSlot.Disabled, false, false);
    }
  }

  [ClientRpc]
  private void RpcSelectQuickSlot(QuickSlot slot, bool manual, bool sound)
  {
    OnQuickSlotSelectedClientside?.Invoke(slot, manual);

    // The sound plays only on the owning client.
    if (sound && isOwned && selectQuickSlotEvent)
      selectQuickSlotEvent.Play();
  }

  [Server]
  private void BuildQuickSlotOnServer()
  {
    quickSlotTable.Clear();

    for (var i = 0; i < Avatar.Inventory.numberOfPotionStorage; ++i)
    {
      // Potion storage is addressed as row i, column 100; its entries are stored under their
      // linear index from PosToIdx.
      var instance = Avatar.Inventory.FindItem(new ItemPosition(i, 100));
      if (instance != null && ItemDatabase.IsAvailableInQuickSlot(instance.Entity.type))
      {
        quickSlotTable.Add(new QuickSlot
        {
          idx = Avatar.Inventory.PosToIdx(new ItemPosition(i, 100)),
          entityId = instance.Entity.id,
          quantity = instance.Quantity
        });
      }
    }

    for (var i = 0; i < Avatar.Inventory.CurrentInventoryStorage; ++i)
    {
      var itemPosition = Avatar.Inventory.IdxToPos(i);
      var instance = Avatar.Inventory.FindItem(itemPosition);
      if (instance != null && ItemDatabase.IsAvailableInQuickSlot(instance.Entity.type))
      {
        quickSlotTable.Add(new QuickSlot
        {
          idx = i,
          entityId = instance.Entity.id,
          quantity = instance.Quantity
        });
      }
    }

    // After a rebuild the selection is kept in range. If it was 4 and only 3 slots are left, it
    // moves to 2; -1 becomes 0 when slots exist, and any index becomes -1 when none are left.
    if (quickSlotTable.Count > 0)
    {
      if (SelectedQuickSlotIdx == -1)
      {
        SelectedQuickSlotIdx = 0;
      }
      else if (SelectedQuickSlotIdx >= quickSlotTable.Count)
      {
        SelectedQuickSlotIdx = quickSlotTable.Count - 1;
      }
    }
    else if (SelectedQuickSlotIdx != -1)
    {
      SelectedQuickSlotIdx = -1;
    }

    if (SelectedQuickSlotIdx != -1)
    {
      RpcSelectQuickSlot(quickSlotTable[SelectedQuickSlotIdx], false, false);
    }
    else
    {
      RpcSelectQuickSlot(QuickSlot.Disabled, false, false);
    }
  }

  public void BeginThrowAnimation()
  {
    isThrowAnimationRunning.SetValue(true);
  }

  public void EndThrowAnimation()
  {
    isThrowAnimationRunning.SetValue(false);
  }

  public void ThrowAnimation()
  {
    Debug.Log("던지기");
    // Uses one of the selected slot's item for each throw.
    var itemPosition = Avatar.Inventory.IdxToPos(quickSlotTable[SelectedQuickSlotIdx].idx);
    Avatar.Inventory.DecreaseItemQuantity(itemPosition.x, itemPosition.y, 1);
  }

  public void BeginActionAnimation()
  {
    isActionAnimationRunning.SetValue(true);
  }

  public void EndActionAnimation()
  {
    isActionAnimationRunning.SetValue(false);
    // Ending the action also destroys the server-spawned wielded item and clears the synced
    // reference.
    if (currentWieldingItem)
    {
      NetworkServer.Destroy(currentWieldingItem.gameObject);
      currentWieldingItem = null;
    }
  }

  public void DrinkPotionAnimation()
  {
    // If the selection was lost mid-drink, only the hand sprite is cleared.
    if (SelectedQuickSlotIdx == -1)
    {
      RpcWieldItem(-1);
      return;
    }

    Debug.Log("마시기");

    if (currentWieldingItem is WieldingPotion potion)
    {
      var itemPosition = Avatar.Inventory.IdxToPos(quickSlotTable[SelectedQuickSlotIdx].idx);
      var itemOwnInstance = Avatar.Inventory.FindItem(itemPosition);
      if (itemOwnInstance != null)
      {
        // The slot is checked again because the quick slot table may have been rebuilt while
        // drinking; the potion takes effect only if the same entity is still there.
        if (itemOwnInstance.EntityID == currentWieldingItem.entityID)
        {
          try
          {
            potion.Drink(out var shouldDecreaseItem, itemOwnInstance.InstanceID);
            OnDrinkPotionServerside?.Invoke(potion);
            // The potion itself decides whether a unit is used up.
            if (shouldDecreaseItem)
            {
              Avatar.Inventory.DecreaseItemQuantity(itemPosition.x, itemPosition.y, 1);
            }
          }
          catch
          {
            // ignored
          }
        }
        else
        {
          Debug.LogError("포션 마시기 취소 : 퀵슬롯이 변경됨");
        }
      }
    }

    RpcWieldItem(-1);
  }

  public void UseScrollAnimation()
  {
    Debug.Log("스크롤 사용하기");

    if (currentWieldingItem is WieldingScroll scroll)
    {
      // The scroll is used at the aim point, and then one unit is taken from the selected slot.
      scroll.Use((Vector3)AimedPosition);
      var itemPosition = Avatar.Inventory.IdxToPos(quickSlotTable[SelectedQuickSlotIdx].idx);
      Avatar.Inventory.DecreaseItemQuantity(itemPosition.x, itemPosition.y, 1);
    }

    currentWieldingItem.gameObject.SetActive(false);
  }

  public struct QuickSlot
  {
    /// <summary>
    /// Sent to clients as the "nothing selected" slot. The order field is set nowhere else in this
    /// class.
    /// </summary>
    public static readonly QuickSlot Disabled = new QuickSlot { idx = -1, order = -1, entityId = -1, quantity = 0 };
    public int entityId;
    public int idx;
    public int order;
    public int quantity;
  }
}

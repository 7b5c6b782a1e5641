/*
 * A networked world pickup that the server keeps in a static list from spawn until it is acquired
 * or cleared. Each client shows its icon from the item database and bobs it up and down. An icon
 * stays hidden for a bound item this client does not own. Potions, charms and stone tablets also
 * get minimap icons. Acquiring goes from any client through a command to the server. The server
 * refuses bound items for other connections and blocks duplicate unique charms or charms at their
 * level cap. It then adds the item to the inventory and despawns the object.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;


public class Item : NetworkBehaviour
{
	/// <summary>
	/// Filled only in OnStartServer. Entries may already be destroyed objects, which is why each
	/// one is checked before use.
	/// </summary>
	public static List<Item> managedItemInstances = new();

	public GameObject spawnFxPrefab;
	public SpriteRenderer iconRenderer;

	float radiusForFloating = 0f;

	[SyncVar(hook = nameof(HandleEntityChanged))]
	public int itemEntityID;

	[SyncVar]
	public int itemInstanceID = -1;

	[SyncVar]
	public sbyte itemQuantity;

	[SyncVar]
	public bool isBound;

	public bool NetworkisBound
	{
		get => isBound;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isBound, 8uL, null);
	}

	bool hasInstance = false;

	public StudioEventEmitter dropSoundEvent;


	public static void ClearItemInstances()
	{
		foreach (var item in managedItemInstances)
		{
			if (item)
				NetworkServer.Destroy(item.gameObject);
		}

		managedItemInstances.Clear();
	}
	public static void DestroyItemInstance(int instanceId)
	{
		// Walking backwards keeps RemoveAt from skipping the entry after a removed one.
		for(int i= managedItemInstances.Count - 1; i>=0; --i)
		{
			if (managedItemInstances[i] && managedItemInstances[i].itemInstanceID == instanceId)
			{
				NetworkServer.Destroy(managedItemInstances[i].gameObject);
				managedItemInstances.RemoveAt(i);
				// don't break here,
				// ** there's some duplicated items with same item instance id !
			}
		}
	}

	void Start()
	{
		if(dropSoundEvent)
		{
			dropSoundEvent.Play();
		}
	}

    protected virtual void OnDestroy()
    {
        // During quit, the map icon removal is skipped.
        if (isApplicationQuitting)
            return;

        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
	}

    bool isApplicationQuitting= false;
    private void OnApplicationQuit()
    {
        isApplicationQuitting = true;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        managedItemInstances.Add(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
		if(spawnFxPrefab)
		{
			SpriteFx.Pool.Spawn(spawnFxPrefab, transform.position).SetBodyYPos(0.25f);
		}

		// The sprite comes from the entity found by the synced itemEntityID. HandleEntityChanged
		// updates it again if that id changes later.
		var entity = ItemDatabase.FindItemById(itemEntityID);
		if (entity)
		{
			iconRenderer.sprite = entity.IconInWorld;
		}

		// A bound item owned by someone else stays invisible here and gets no map icon.
		if(isBound && !isOwned)
		{
			iconRenderer.enabled = false;
		}
		else
		{
			iconRenderer.enabled = true;

			// add map icon
			if(entity && UIManager.Instance)
			{
				if(entity.type == EItemType.Potion)
				{
                     // write to minimap
                     UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(this.transform, "Item_Potion"); 
				}
				else if(entity.type == EItemType.Charm)
				{
                     // write to minimap
                     UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(this.transform, "Item_Charm"); 
				}
				else if (entity.type == EItemType.StoneTablet)
				{
					// write to minimap
					UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(this.transform, "Item_StoneTablet");
				}
			}
		}
    }

	Timer activeTimer = new Timer(0.75f);

	void Update()
	{
        var localPos = iconRenderer.transform.localPosition;
		radiusForFloating += Time.deltaTime * 2.75f;

		// Eases the icon toward a target height of 0.25 plus a sine swing of up to 0.1, closing
		// twice the gap per second. Example: with a target of 0.35, y at 0.25 and a 0.02 s frame,
		// y rises by 0.004.
		var deltaPos = (0.25f + Mathf.Sin(radiusForFloating) * 0.1f - localPos.y) * 2f * Time.deltaTime;

		localPos.y += deltaPos;

        iconRenderer.transform.localPosition = localPos;
	}

	public void Initialize(int instanceID, int entityID, sbyte quantity = 1)
	{
		itemInstanceID = instanceID;
		itemEntityID = entityID;
		itemQuantity = quantity;

		// LocalAcquire only works after this is set and clears it after one success, so a repeated
		// request on the same object does nothing.
		hasInstance = true;
	}

	public void Acquire(GridInventory inventory)
	{
        if (isBound && !isOwned)
			return;

		if(!isServer)
			CmdAcquire(inventory);
        else
            LocalAcquire(inventory);
	}

	[Command(requiresAuthority = false)]
	void CmdAcquire(GridInventory inventory)
	{
		// A bound item goes only to an inventory whose client sent this command. An unbound item
		// goes to any inventory.
		if (isBound && (inventory == null || inventory.connectionToClient != connectionToClient))
			return;

        LocalAcquire(inventory);
	}

	void LocalAcquire(GridInventory inventory)
    {
		if (!hasInstance)
			return;
		
		// 타로, 부적 중복 획득 불가능하도록 처리, 부적은 레벨업 획득은 허용되도록 필요
		var itemEntity = ItemDatabase.FindItemById(itemEntityID);
		// Charm rules. With no unique pairs, a charm flagged isUniqueEffect is refused when the
		// same item is already held. With unique pairs, a held duplicate is allowed only while its
		// Enchant stat is below a positive maxLevel, so a maxLevel of 0 always refuses.
		if (itemEntity.type == EItemType.Charm)
		{
			// 가지고 있는 아이템 확인
			if (inventory.uniquePairCount <= 0)
			{
				// 유니크 효과가 없음, 아무 처리 하지 않음
				// 그러나 이미 동일한 유니크 효과를 갖는 부적을 소지하고 있는데 또 획득하는 경우는 막아야 함
				if (itemEntity.resourcePrefab.GetComponent<Charm_Basic>().isUniqueEffect)
				{
					// 이미 동일한 아이템을 가지고 있는가?
					sbyte dir, gridPos, chk;

					if (inventory.HasItem(itemEntity, out dir, out gridPos, out chk))
					{
						Debug.LogError("AddItem 실패 : 이미 동일한 고유효과 아이템을 가지고 있음");
						return;
					}
				}
			}
			else // 유니크 효과 있으면
			{
				// 이미 동일한 아이템을 가지고 있는가?
				sbyte dir, gridPos, chk;
				if (inventory.HasItem(itemEntity, out dir, out gridPos, out chk))
				{
                    var posItem = inventory.FindItem(dir, gridPos);

                    if(posItem != null && posItem.Charm != null)
                    {
                        if(posItem.Charm.maxLevel > 0)
                        {
                            var strLevel = DungeonManager.Instance.GetGlobalItemStatValue(posItem.InstanceID, "Enchant");
                            // Example: with maxLevel 3, an Enchant of "3" refuses and "2" lets the
                            // pickup through. An Enchant that does not parse also lets it through.
                            if(int.TryParse(strLevel, out var value) && value >= posItem.Charm.maxLevel)
                            {
                                Debug.LogError("AddItem 실패 : 아이템의 레벨을 더 이상 올릴 수 없음");
                                return;
                            }
                        }
                        else
                        {
                            Debug.LogError("AddItem 실패 : 아이템의 레벨을 더 이상 올릴 수 없음");
                            return;
                        }
                    }
				}
			}
		}
		// The inventory entry keeps this object's instance id, entity id and quantity before the
		// world object is despawned.
		inventory.AddItem(new ItemMetadata(itemInstanceID, itemEntityID, itemQuantity));
		NetworkServer.Destroy(gameObject);

		hasInstance = false;
    }

	void HandleEntityChanged(int oldValue, int newValue)
	{
		var entity = ItemDatabase.FindItemById(newValue);
		iconRenderer.sprite = entity.IconInWorld;
    }
}

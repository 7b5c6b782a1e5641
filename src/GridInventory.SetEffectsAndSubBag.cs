/*
 * Recomputes the server-side set (combo) effects of the unit and manages the sub-bag slots.
 * SearchSetEffectInInventory counts categories from charms, unique-pair conversions and
 * bonusComboCount. It keeps one networked combo-effect object per counted category in
 * lastAppliedComboEffects, and destroys the objects of categories that are no longer counted. The
 * sub-bag methods move items between the inventory grid, the subBagMatrix slots (keyed by sbyte
 * index) and temporaryInventory. Each Cmd method only forwards to its Server counterpart, which
 * does all the checks and opens a Permission scope before writing.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Mirror;

public partial class GridInventory
{
	/// <summary>
	/// Every category already in lastAppliedComboEffects starts as a removal candidate, and each
	/// counted category is struck off that list. Whatever is left is destroyed at the end. If charm
	/// effects are off or there is no avatar, nothing is counted, so every cached effect object is
	/// destroyed.
	/// </summary>
	[Server]
	public void SearchSetEffectInInventory()
	{
		// Mode 2 below rebuilds this per-instance record from scratch on each pass.
		uniquePairAddedComboCount.Clear();
		List<string> removeCacheCategoryID = new List<string>();
		foreach (var pair in lastAppliedComboEffects)
		{
			removeCacheCategoryID.Add(pair.Key);
		}
		if (enableCharmEffects && UnitAvatar)
		{
			// Used only when duplicates are disallowed, so two charms with the same EntityID count
			// once.
			HashSet<int> uniqueUsedIds = new HashSet<int>();
			Dictionary<string, int> calculatedComboCount = new Dictionary<string, int>();
			foreach (var pair in charms)
			{
				if (pair.Value != null)
				{
					var category = pair.Value.GetItemCategory();
					var entityId = pair.Value.Item.EntityID;

					var entity = ItemDatabase.FindItemById(entityId);
					if (!entity) continue;
					bool allowDuplicateCharm = true;
					// A positive OVERLAPITEMCOMBO value turns off duplicate counting. A missing
					// key or a value of zero or less keeps duplicates counted.
					if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("OVERLAPITEMCOMBO", out int overlapItemCombo))
					{
						allowDuplicateCharm = overlapItemCombo <= 0;
					}
					if (!allowDuplicateCharm)
					{
						if (uniqueUsedIds.Contains(entityId))
							continue;
						uniqueUsedIds.Add(entityId);
					}

					// Each category of a charm gets one point. Two charms in category A plus one
					// in A and B give A=3, B=1.
					foreach (var snippet in category)
					{
						if (calculatedComboCount.ContainsKey(snippet))
							calculatedComboCount[snippet] += 1;
						else
							calculatedComboCount.Add(snippet, 1);
					}
				}
			}
			// Mode 1 counts every conversion per enchanted instance, up to the charm's maxLevel.
			// Mode 2 counts each enchanted instance once and records it in
			// uniquePairAddedComboCount. Any other value adds nothing from conversions.
			int allowUniquePearIncreaseCombo = KeywordDatabase.GetConstValue("allowUniquePairIncreaseCombo", true);
			if (uniquePairCount > 0)
			{
				if (allowUniquePearIncreaseCombo == 1)
				{
					Dictionary<int, int> matchingUniquePairCount = new Dictionary<int, int>();
					// A conversion counts only while its enchanted instance is still in
					// inventoryMatrix. This is checked by a linear scan of the grid for each
					// conversion.
					foreach (var conversion in uniquePairArtifactConvertDataServerside)
					{
						bool found = false;
						foreach (var inventoryInstance in inventoryMatrix.Values)
						{
							if (inventoryInstance != null && conversion.enchantedInstanceID == inventoryInstance.InstanceID)
							{
								found = true;
								break;
							}
						}
						if (!found)
							continue;
						var itemEntity = ItemDatabase.FindItemById(conversion.entityID);
						if (!itemEntity) continue;
						// The cap comes from the Charm_Basic on the item's prefab, so conversions
						// whose prefab lacks one are skipped.
						if (itemEntity.resourcePrefab == null || !itemEntity.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm))
							continue;
						var maxLevel = charm.maxLevel;
						// Example: maxLevel 2 and three conversions on instance 7 means the first
						// two add their categories and the third is skipped.
						if (matchingUniquePairCount.GetValueOrDefault(conversion.enchantedInstanceID, 0) >= maxLevel)
							continue;
						if (!matchingUniquePairCount.ContainsKey(conversion.enchantedInstanceID))
							matchingUniquePairCount.Add(conversion.enchantedInstanceID, 0);
						matchingUniquePairCount[conversion.enchantedInstanceID]++;
						foreach (var category in itemEntity.categories)
						{
							if (calculatedComboCount.ContainsKey(category))
								calculatedComboCount[category] += 1;
							else
								calculatedComboCount.Add(category, 1);
						}
					}
				}
				else if (allowUniquePearIncreaseCombo == 2)
				{
					HashSet<int> uniqueInstances = new HashSet<int>();
					foreach (var conversion in uniquePairArtifactConvertDataServerside)
					{
						// Only the first conversion per instance that passes the inventory and
						// database checks is counted. Later ones for the same instance are
						// skipped.
						if (uniqueInstances.Contains(conversion.enchantedInstanceID)) continue;
						bool found = false;
						foreach (var inventoryInstance in inventoryMatrix.Values)
						{
							if (inventoryInstance != null && conversion.enchantedInstanceID == inventoryInstance.InstanceID)
							{
								found = true;
								break;
							}
						}
						if (!found)
							continue;
						var itemEntity = ItemDatabase.FindItemById(conversion.entityID);
						if (!itemEntity) continue;
						if (!uniquePairAddedComboCount.ContainsKey(conversion.enchantedInstanceID))
							uniquePairAddedComboCount.Add(conversion.enchantedInstanceID, 0);
						uniquePairAddedComboCount[conversion.enchantedInstanceID]++;
						uniqueInstances.Add(conversion.enchantedInstanceID);
						foreach (var category in itemEntity.categories)
						{
							if (calculatedComboCount.ContainsKey(category))
								calculatedComboCount[category] += 1;
							else
								calculatedComboCount.Add(category, 1);
						}
					}
				}
			}
			// Entries from AddBonusComboCount are merged here. Zero entries are skipped, and
			// negative totals lower a category's count.
			foreach (var pair in bonusComboCount)
			{
				if (pair.Value == 0) continue;
				if (calculatedComboCount.ContainsKey(pair.Key))
				{
					calculatedComboCount[pair.Key] += pair.Value;
				}
				else
				{
					calculatedComboCount.Add(pair.Key, pair.Value);
				}
			}
			// Calc 목록에 있는 것만 추가해줌. Cache에 있다고 지우면 안됨.
			foreach (var pair in calculatedComboCount)
			{
				// 이제까지 얼마만큼의 카테고리가 Enable 되어 있었는지는 OK. 바뀌게 된 부분을 찾아봄
				var categoryEntity = ItemDatabase.FindItemCategory(pair.Key);
				// A category unknown to the database stays in removeCacheCategoryID, so any cached
				// effect for it is destroyed at the end.
				if (!categoryEntity) continue;
				if (categoryEntity.comboEffectPrefab != null)
				{
					// Effect objects are created once per category and reused on later passes;
					// only Enable changes their state.
					if (!lastAppliedComboEffects.ContainsKey(pair.Key))
					{
						GameObject newCombo = Instantiate(categoryEntity.comboEffectPrefab);
						var comboComponent = newCombo.GetComponent<ComboEffectBase>();
						comboComponent.SetAvatar(pair.Key, UnitAvatar);
						lastAppliedComboEffects.Add(pair.Key, comboComponent);
						if (UnitAvatar is PlayerAvatar playerAvatar)
						{
							// Spawning with the player's object as owner gives that player's
							// connection authority over the effect object.
							NetworkServer.Spawn(newCombo, playerAvatar.gameObject);
						}
						else
						{
							NetworkServer.Spawn(newCombo);
						}
					}
					// Enable receives the full count and reports the count it had before. The
					// change is broadcast only when a new effect tier became enabled and
					// canBroadcast is positive.
					var result = lastAppliedComboEffects[pair.Key].Enable(pair.Value, out int beforeComboCount);
					if (result == EComboEnableResult.Changed_NewEffectEnabled)
					{
						if (canBroadcast > 0)
						{
							RpcBroadcastSetEffectChanged(pair.Key, beforeComboCount);
						}
					}
					removeCacheCategoryID.Remove(pair.Key);
					// Add throws on an existing key, so both dictionaries must be empty here;
					// DisableCurrentSetEffect clears them.
					currentSetEffectCount.Add(pair.Key, pair.Value);
					currentAppliedSetEffect.Add(pair.Key, pair.Value);
				}
				else
				{
					// Categories without a prefab are still recorded in the counts but get no
					// effect object.
					Debug.LogWarning($"Legacy Set Effect : {categoryEntity.id} {pair.Value}");
					currentSetEffectCount.Add(pair.Key, pair.Value);
					currentAppliedSetEffect.Add(pair.Key, pair.Value);
				}
			}
			// Every stored set-effect status is re-attached to the avatar and applied again.
			foreach (var item in setEffectInstancesServer)
			{
				item.SetTarget(UnitAvatar);
				item.ApplyStatus(true);
			}

			// Any leftover bonus status is removed first so that only one FINAL_DAMAGE bonus
			// exists at a time.
			if (comboEffectBonusInstance != null)
			{
				Debug.LogError("Combo effect bonus instance already exists");
				comboEffectBonusInstance.RemoveStatus();
				comboEffectBonusInstance.ClearTarget();
				comboEffectBonusInstance = null;
			}
			// The bonus scales with active effects. Example: stat 5 and three cached effects with
			// lastAppliedComboEffectCount > 0 create FINAL_DAMAGE/15.
			var finalDamageBonusPerComboEffect = UnitAvatar.GetCustomStatUnsafe("COMBOBONUSDAMAGE");
			if( finalDamageBonusPerComboEffect > 0 ) {
				int count = 0;
				foreach (var pair in lastAppliedComboEffects)
				{
					if (pair.Value && pair.Value.lastAppliedComboEffectCount > 0)
						count++;
				}
				Debug.Log("Current applied set effects count: " + count);
				if( count > 0)
				{
					int addDamage = finalDamageBonusPerComboEffect * count;
					comboEffectBonusInstance = StatusDatabase.CreateStatusEntity($"FINAL_DAMAGE/{addDamage}");
					comboEffectBonusInstance.SetTarget(UnitAvatar);
					comboEffectBonusInstance.ApplyStatus(true);
				}
			}
		}

		// For each category no longer counted, the avatar is detached, the entry is dropped from
		// the cache and the networked object is destroyed.
		foreach (var id in removeCacheCategoryID)
		{
			if (lastAppliedComboEffects.TryGetValue(id, out var cache))
			{
				cache.ClearAvatar();
				lastAppliedComboEffects.Remove(id);
				NetworkServer.Destroy(cache.gameObject);
			}
		}
	}

	/// <summary>
	/// Disables each cached combo effect but keeps its object in lastAppliedComboEffects, so the
	/// next SearchSetEffectInInventory reuses it. Also removes the set-effect statuses and the
	/// bonus status, and empties the count dictionaries. Does nothing when charm effects are off or
	/// there is no avatar.
	/// </summary>
	[Server]
	public void DisableCurrentSetEffect()
	{
		if (enableCharmEffects && UnitAvatar)
		{
			foreach (var cache in lastAppliedComboEffects)
			{
				cache.Value.Disable();
			}
			foreach (var item in this.setEffectInstancesServer)
			{
				item.RemoveStatus();
				item.ClearTarget();
			}
			this.setEffectInstancesServer.Clear();
			currentSetEffectCount.Clear();
			currentAppliedSetEffect.Clear();
			if (comboEffectBonusInstance != null)
			{
				comboEffectBonusInstance.RemoveStatus();
				comboEffectBonusInstance.ClearTarget();
				comboEffectBonusInstance = null;
			}
		}
	}

	/// <summary>
	/// Reports the count from the last SearchSetEffectInInventory pass; uncounted categories give
	/// 0.
	/// </summary>
	public int GetSetEffectCount(string categoryName)
	{
		if (currentSetEffectCount.TryGetValue(categoryName, out var ret))
		{
			return ret;
		}
		return 0;
	}

	/// <summary>
	/// Accumulates per category, and negative amounts subtract. An empty name or a zero amount is
	/// ignored. The change takes effect on the next SearchSetEffectInInventory.
	/// </summary>
	[Server]
	public void AddBonusComboCount(string categoryName, int amount)
	{
		if (string.IsNullOrEmpty(categoryName) || amount == 0)
		{
			return;
		}
		using (new Permission(this))
		{
			int previous = bonusComboCount.TryGetValue(categoryName, out int currentAmount) ? currentAmount : 0;
			bonusComboCount[categoryName] = previous + amount;
		}
	}

	#region 레거시 중립템
	/// <summary>
	/// Makes up to ten grid positions. Each one is seeded from the avatar's RandomID plus i, so the
	/// same avatar always gets the same positions. Duplicates are dropped, so fewer than ten may
	/// result. Once the list is non-empty, later calls return at once.
	/// </summary>
	public void GenerateServerMysticPositions()
	{
		if (mysticPositions.Count > 0) return;
		Debug.Log("GenerateServerMysticPositions");
		for (int i = 0; i < 10; i++)
		{
			System.Random rnd = new System.Random(UnitAvatar.RandomID + i);
			int idx = rnd.Next(0, CurrentInventoryStorage);
			var itemPos = IdxToPos(idx);
			if (!mysticPositions.Contains(itemPos))
			{
				mysticPositions.Add(itemPos);
			}
		}
	}
	#endregion

	#region 보조가방 관련 함수
	/// <summary>
	/// x may be negative to shrink the number of sub-bag slots.
	/// </summary>
	public void ServerAddSubBagStorage(sbyte x)
	{
		NetworknumberOfSubBagStorage = numberOfSubBagStorage + x;
	}
	[Command]
	public void CmdSwapSubBagAndInventory( ItemPosition pos, sbyte subBagXPos )
	{
		ServerSwapSubBagAndInventory(pos, subBagXPos);
	}
	/// <summary>
	/// Exchanges the grid cell at pos with sub-bag slot subBagXPos. Either side may be empty, and
	/// when both are empty nothing changes. All refusals happen before any write, so a refused swap
	/// moves nothing.
	/// </summary>
	public void ServerSwapSubBagAndInventory( ItemPosition pos, sbyte subBagXPos )
	{
		if (subBagXPos < 0 || subBagXPos >= numberOfSubBagStorage)
		{
			return;
		}
		using Permission permission = new Permission(this);
		NewItemOwnInstance invItem = null;
		if( inventoryMatrix.TryGetValue(pos, out var item) )
		{
			invItem = item;
		}
		ItemMetadata? subBagItem = null;
		if( subBagMatrix.TryGetValue(subBagXPos, out var subBag) ) {
			subBagItem = subBag;
		}
				
		// Cells with y of 100 or more act as potion storage, so only Potion-type items may come
		// out of the sub-bag into them.
		if( subBagItem != null && pos.y >= 100 )
		{
			// Potion 아닌 템인지 체크 
			var potionEntity = ItemDatabase.FindItemById(subBagItem.Value.entityID);
			if( !potionEntity || potionEntity.type != EItemType.Potion )
			{
				Debug.LogError("포션 스토리지에 담을 수 없는 아이템임");
				return;
			}
		}

		// Destructible items and items marked cannotStoreInSubBag never enter the sub-bag.
		if(invItem != null && IsDestructibleItem(invItem.InstanceID))
		{
			Debug.LogError("휘발성 아이템은 보조가방에 넣을 수 없음");
			return;
		}
		if (invItem != null && invItem.Entity && invItem.Entity.cannotStoreInSubBag)
		{
			Debug.LogError("보조가방 반입 금지 아이템은 보조가방에 넣을 수 없음");
			return;
		}
		// 서브백아이템이 인벤토리에 들어갈 수 있는 위치인지 확인해야함.
		if( subBagItem != null )
		{
			// Placement succeeds as a new slot or a stack. HasSameUnique is also tolerated while
			// uniquePairCount is positive.
			var addPermit = CanAddItemAtPositionForSwap(subBagItem.Value.entityID, subBagItem.Value.quantity, pos);
			if ( addPermit != ItemAdditionCheckResult.Success_NewSlot 
			&& addPermit != ItemAdditionCheckResult.Success_Stack )
			{
				bool isBlockedBySingleCapacity = true;
				if (addPermit == ItemAdditionCheckResult.HasSameUnique && uniquePairCount > 0)
				{
					isBlockedBySingleCapacity = false;
				}
				if (isBlockedBySingleCapacity)
				{
					Debug.LogError($"서브백 스왑 실패: {addPermit}");
					return;
				}
			}
			// 지우고
			if(invItem != null) {
				// The grid item is removed first so that the sub-bag item can take its cell.
				ForceRemoveItem(pos);				
			}
			// 넣고
			LocalAddItemAtPosition(subBagItem.Value.instanceID, subBagItem.Value.entityID, subBagItem.Value.quantity, pos, 0, false, false);
			// 서브백 swap
			if(invItem != null) {
				// 넣고
				subBagMatrix[subBagXPos] = new ItemMetadata(invItem.InstanceID, invItem.EntityID, invItem.Quantity);
			}
			else {
				subBagMatrix.Remove(subBagXPos);
			}
		}
		else if( invItem != null )
		{
			// With only a grid item, it moves into the slot with its instance, entity and
			// quantity, and then leaves the grid.
			subBagMatrix[subBagXPos] = new ItemMetadata(invItem.InstanceID, invItem.EntityID, invItem.Quantity);			
			ForceRemoveItem(pos);
		}
		else
		{
			if(subBagMatrix.ContainsKey(subBagXPos)) {
				subBagMatrix.Remove(subBagXPos);
			}
		}
	}
	[Command]
	public void CmdSwapSubBag( sbyte x1, sbyte x2 )
	{
		ServerSwapSubBag(x1,x2);
	}
	/// <summary>
	/// Both slots are read before either is written, so neither value is lost. An empty slot moves
	/// as emptiness. Example: x1 holds an item and x2 is empty, so afterwards x2 holds it and x1
	/// has no key.
	/// </summary>
	[Server]
	public void ServerSwapSubBag(sbyte x1,sbyte x2)
	{
		if (x1 == x2)
		{
			BratavexDebug.Log("Swap SubBag : x1 == x2");
			return;
		}
		if (x1 < 0 || x1 >= numberOfSubBagStorage || x2 < 0 || x2 >= numberOfSubBagStorage)
		{
			return;
		}
		using Permission permission = new Permission(this);
		ItemMetadata? first = null;
		ItemMetadata? second = null;
		if (subBagMatrix.TryGetValue(x1, out var itemAtX1)) {
			first = itemAtX1;
		}
		if (subBagMatrix.TryGetValue(x2, out var itemAtX2)) {
			second = itemAtX2;
		}
		if(second != null) {
			subBagMatrix[x1] = second.Value;
		}
		else {
			if (subBagMatrix.ContainsKey(x1)) {
				subBagMatrix.Remove(x1);
			}
		}
		if (first != null) {
			subBagMatrix[x2] = first.Value;
		}
		else {
			if (subBagMatrix.ContainsKey(x2)) {
				subBagMatrix.Remove(x2);
			}
		}
	}
	[Command]
	public void CmdSubBagToTempStorage(sbyte subBagX, sbyte quantity)
	{
		ServerSubBagToTempStorage(subBagX, quantity);
	}

	/// <summary>
	/// Moves a whole or partial sub-bag stack into temporaryInventory. Unknown or cannotThrow
	/// items, and a player in a multi zone outside test mode, are refused, and the reason is sent
	/// by RPC.
	/// </summary>
	[Server]
	public void ServerSubBagToTempStorage(sbyte subBagX, sbyte quantity)
	{
		using (new Permission(this))
		{
			if (!subBagMatrix.TryGetValue(subBagX, out var itemMetadata))
			{
				return;
			}

			var entity = ItemDatabase.FindItemById(itemMetadata.entityID);
			if (!entity || entity.cannotThrow)
			{
				RpcCannotThrowItem(CannotThrowItemReason.CannotThrow);
				return;
			}

			bool isTestMode = ScreenFader.Instance && ScreenFader.Instance.IsTestMode;
			if (this.UnitAvatar is PlayerAvatar playerAvatar
				&& !isTestMode
				&& DungeonManager.Instance.IsInMultiZone(playerAvatar))
			{
				RpcCannotThrowItem(CannotThrowItemReason.MultiZone);
				return;
			}

			// An instance already in temporary storage is not added again.
			bool alreadyInTemporary = false;
			foreach (var temp in temporaryInventory)
			{
				if (temp.instanceID == itemMetadata.instanceID)
				{
					alreadyInTemporary = true;
					break;
				}
			}
			if (alreadyInTemporary)
				return;

			// A quantity of zero or less, or the whole stack or more, moves the stack with its
			// original instance ID. Example: a stack of 5 with quantity 2 leaves 3 in the slot
			// under the old ID, and 2 go to temporary storage under a newly generated ID.
			if (quantity <= 0 || quantity >= itemMetadata.quantity)
			{
				subBagMatrix.Remove(subBagX);
				temporaryInventory.Add(new ItemMetadata(itemMetadata.instanceID, itemMetadata.entityID, itemMetadata.quantity));
				return;
			}

			subBagMatrix[subBagX] = new ItemMetadata(itemMetadata.instanceID, itemMetadata.entityID, (sbyte)(itemMetadata.quantity - quantity));
			temporaryInventory.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random()), itemMetadata.entityID, quantity));
		}
	}

	[Command]
	public void CmdTempStorageToSubBag(int instanceID, sbyte subBagX)
	{
		ServerTempStorageToSubBag(instanceID, subBagX);
	}

	/// <summary>
	/// Looks up the temporary entry by instance ID, and entityID -1 marks that none was found. A
	/// stackable item the grid already holds is stacked there instead. Otherwise a stackable item
	/// already in the sub-bag redirects to that slot. The temporary entry is removed only after a
	/// successful add.
	/// </summary>
	[Server]
	public void ServerTempStorageToSubBag(int instanceID, sbyte subBagX)
	{
		using Permission permission = new Permission(this);
		
		if (this.temporaryInventory.Count > 0)
		{
			ItemMetadata potionMatrixItem = new ItemMetadata(0, -1, -1);
			foreach (var item in this.temporaryInventory)
			{
				if (instanceID == item.instanceID)
				{
					potionMatrixItem = item;
					break;
				}
			}
			if( potionMatrixItem.entityID == -1 )
			{
				return;
			}
			var entity = ItemDatabase.FindItemById(potionMatrixItem.entityID);
			if (!entity) return;
			if (IsDestructibleItem(potionMatrixItem.instanceID)) return;
			if (entity.cannotStoreInSubBag) return;
			sbyte targetSubBagX = subBagX;

			// 서브백 빈칸이 없을경우 대비하여, 일반 판정으로 몇번 블록에 몇개 들어갔는지 체크하고 넣는다.
			if (ItemDatabase.MaxStackCount(entity.type) > 1 && HasItem(entity, out var x, out var y, out var quantity))
			{
				var result = LocalAddItemAtPosition(potionMatrixItem.instanceID, potionMatrixItem.entityID, potionMatrixItem.quantity, new(x, y), 0, true, false);
				if (result != ItemAdditionCheckResult.Success_NewSlot && result != ItemAdditionCheckResult.Success_Stack)
				{
					return;
				}

				RemoveFromTemporaryInventory(instanceID);
				return;
			}
			else if (ItemDatabase.MaxStackCount(entity.type) > 1 && TryGetSubBagItem(entity.id, out sbyte sameItemX, out var meta))
			{
				targetSubBagX = sameItemX;
			}
			if (!LocalAddItemToSubBag(new ItemMetadata(potionMatrixItem.instanceID, potionMatrixItem.entityID, potionMatrixItem.quantity), targetSubBagX))
			{
				return;
			}

			RemoveFromTemporaryInventory(instanceID);
		}
	}

	[Server]
	void RemoveFromTemporaryInventory(int instanceID)
	{
		// Scans backwards and removes only the last entry with this instance ID.
		for (int index = temporaryInventory.Count - 1; index >= 0; index--)
		{
			if (temporaryInventory[index].instanceID != instanceID)
			{
				continue;
			}

			temporaryInventory.RemoveAt(index);
			return;
		}
	}

	/// <summary>
	/// Returns the first slot in dictionary order holding the entity. When there is none, it gives
	/// -1 and default metadata.
	/// </summary>
	public bool TryGetSubBagItem(int entityID, out sbyte subBagX, out ItemMetadata metadata)
	{
		foreach (var pair in subBagMatrix)
		{
			var storedMetadata = pair.Value;
			if (storedMetadata.entityID == entityID)
			{
				subBagX = pair.Key;
				metadata = pair.Value;
				return true;
			}
		}
		subBagX = -1;
		metadata = new ItemMetadata();
		return false;
	}

	/// <summary>
	/// Same search as TryGetSubBagItem, but it matches on instance ID.
	/// </summary>
	public bool TryGetSubBagItemByInstanceID(int instanceID, out sbyte subBagX, out ItemMetadata metadata)
	{
		foreach (var pair in subBagMatrix)
		{
			var storedMetadata = pair.Value;
			if (storedMetadata.instanceID == instanceID)
			{
				subBagX = pair.Key;
				metadata = pair.Value;
				return true;
			}
		}
		subBagX = -1;
		metadata = new ItemMetadata();
		return false;
	}
		
	/// <summary>
	/// An item is destructible only when its global stat Destructible is the string "1". Without a
	/// DungeonManager every item counts as not destructible.
	/// </summary>
	public static bool IsDestructibleItem(int instanceID)
	{
		if (!DungeonManager.Instance)
			return false;
		return DungeonManager.Instance.GetGlobalItemStatValue(instanceID, "Destructible") == "1";
	}

	bool IsSameDestructibility(int instanceIDA, int instanceIDB)
	{
		return IsDestructibleItem(instanceIDA) == IsDestructibleItem(instanceIDB);
	}

	/// <summary>
	/// A stackable item may only join the existing slot of the same entity, and fails if the total
	/// would exceed the maximum without UnlimitedStackCount. A non-stackable item needs quantity 1
	/// and takes the lowest empty slot. Example: max 5 with 3 stored accepts 2 and refuses 3.
	/// </summary>
	public bool TryGetSubBagFallbackSlot(ItemEntity entity, int quantity, out sbyte subBagX)
	{
		subBagX = -1;
		if (!entity || numberOfSubBagStorage <= 0)
			return false;
		if (entity.cannotStoreInSubBag)
			return false;

		int maxStack = ItemDatabase.MaxStackCount(entity.type);
		if (maxStack > 1)
		{
			if (quantity > maxStack)
				return false;

			if (TryGetSubBagItem(entity.id, out var existingSubBagX, out var metadata))
			{
				if (UnlimitedStackCount || metadata.quantity + quantity <= maxStack)
				{
					subBagX = existingSubBagX;
					return true;
				}
				return false;
			}
		}
		else if (quantity != 1)
			return false;

		for (sbyte slot = 0; slot < numberOfSubBagStorage; slot++)
		{
			if (!subBagMatrix.ContainsKey(slot))
			{
				subBagX = slot;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Opens the Permission scope and forwards to AddItemToSubBagWithNotify.
	/// </summary>
	[Server]
	public bool ServerAddItemToSubBag(ItemMetadata itemMetadata, sbyte subBagX, bool notification = false, bool isReward = false)
	{
		using var permission = new Permission(this);
		return AddItemToSubBagWithNotify(itemMetadata.instanceID, itemMetadata.entityID, itemMetadata.quantity, subBagX, notification, isReward);
	}

	[Server]
	bool LocalAddItemToSubBag(ItemMetadata itemMetadata, sbyte subBagX)
	{
		if (!writePermission)
		{
			Debug.LogError("인벤토리 쓰기 권한 없음");
			return false;
		}

		if (subBagX < 0 || subBagX >= numberOfSubBagStorage)
		{
			return false;
		}

		var itemEntity = ItemDatabase.FindItemById(itemMetadata.entityID);
		if (itemEntity && itemEntity.cannotStoreInSubBag)
		{
			return false;
		}

		if (subBagMatrix.TryGetValue(subBagX, out var existingItem))
		{
			var item = ItemDatabase.FindItemById(itemMetadata.entityID);
			sbyte maxStack1 = item ? ItemDatabase.MaxStackCount(item.type) : (sbyte)1;
			int totalAmount = existingItem.quantity + itemMetadata.quantity;
			bool canStack = existingItem.entityID == itemMetadata.entityID
				&& maxStack1 > 1
				&& (UnlimitedStackCount || totalAmount <= maxStack1)
				&& totalAmount <= sbyte.MaxValue
				&& IsSameDestructibility(itemMetadata.instanceID, existingItem.instanceID);
			if (!canStack)
			{
				return false;
			}

			// The sum is cast to sbyte, so a total above 127 is refused above even with
			// UnlimitedStackCount.
			subBagMatrix[subBagX] = new ItemMetadata(existingItem.instanceID, existingItem.entityID, (sbyte)totalAmount);
			return true;
		}

		subBagMatrix[subBagX] = itemMetadata;
		return true;
	}

	/// <summary>
	/// Finds a slot with TryGetSubBagFallbackSlot and adds through AddItemToSubBagWithNotify;
	/// returns false when no slot fits.
	/// </summary>
	[Server]
	bool TryAddItemToSubBagFallback(int instanceID, ItemEntity item, sbyte quantity, bool notification, bool isReward)
	{
		if (!TryGetSubBagFallbackSlot(item, quantity, out var subBagX))
		{
			return false;
		}

		return AddItemToSubBagWithNotify(instanceID, item.id, quantity, subBagX, notification, isReward);
	}
	#endregion
}

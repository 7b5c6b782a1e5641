/*
 * Adds buff bookkeeping, shop trading, invulnerability switches, leader links, emojis and speech
 * bubbles to the unit. Buffs live in the buffs dictionary keyed by buff ID: ApplyBuff creates one
 * instance per ID on the server and stacks later applications onto it, and each instance's
 * onDestroy event removes it through RemoveBuff. The shop methods share one shape. A public entry
 * point runs the server version directly on the server or sends the matching command from a
 * client. The server version checks the source cell and the target place, moves the money using
 * both sides' Negotiation stats, takes one unit from the shop's inventory and adds it to this
 * unit's inventory or sub bag. Replenishment purchases run on the client instead and create new
 * items through the inventory's instance-ID generating methods.
 */
using Mirror;
using XNode;
using System;
using System.Linq;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using Febucci.UI.Core;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
        #region Buff, Debuff

        private void CleanupDebuffs()
        {
            // Walking backward keeps RemoveAt from skipping the entry after a removed one;
            // destroyed entries and ended debuffs are dropped.
            for (int i = debuffs.Count - 1; i >= 0; i--)
            {
                if (!debuffs[i] || debuffs[i].IsEndBuff)
                    debuffs.RemoveAt(i);
            }
        }
        #region 버프
                #region 버프 ID가 key
        //이 버프를 여기서 제어하자는 생각을 할 수도 있었으나,
        //여기서 제어하는 이유를 생각해봄. 각 버프마다 제어해야 할 무언가가 있다고 한다면
        //버프 내부에서 제어를 해야 한다고 생각하였음
        //그러기 위해 버프 내부에서 관련 리퍼런스를 모두 넘겨받아 버프 내부에서 작업을 진행 할 수 있도록 조정하였음
        
        /// <summary>
        /// 버프를 적용합니다.
        /// 기존 버프가 존재한다면 중첩 카운트만 증가시킵니다.
        /// 중첩 수치는 버프마다 다르며 Stackable하게 설정하면 모두 중첩됩니다.
        /// 중첩시 caster는 갱신됩니다.
        /// </summary>
        /// <param name="buffPrefab">prefab</param>
        /// <param name="amplified">버프 효과 증폭(농도)</param>
        /// <param name="caster">기본은 null입니다. 해당 버프는 포인터 기준으로 관리되며 적용된 이후 버프를 쓴 캐스터가 죽어도 캐스터가 바뀌지는 않습니다.</param>
        [Server]
        public T ApplyBuff<T>(T buffPrefab, float amplified = 1.0f, UnitAvatar caster = null, bool hudFlash = true) where T : CharacterBuff
        {
            if (buffPrefab == null)
            {
                Debug.LogError("ApplyBuff: buffPrefab is null");
                return null;
            }

            CharacterBuff instantiatedBuff;

            // The lookup uses the prefab's ID, so any prefab sharing an ID with an active buff
            // stacks onto that instance instead of creating a new one.
            if (buffs.ContainsKey(buffPrefab.ID))
            {
                instantiatedBuff = buffs[buffPrefab.ID];
                // A null caster makes this unit its own caster, here and on creation alike.
                instantiatedBuff.AddStack(caster ? caster : this);
                instantiatedBuff.Amplify(amplified);         //기 수치 증폭
                
                // The HUD flash fires only when stacking; a new buff raises OnAddedBuff instead.
                if(hudFlash)
                    SetEffectHUDFlash(instantiatedBuff.GetBuffHUDID());
                
                // The cast fails when the stored instance is not a T, for example when two buff
                // classes share one ID; by then the stack and amplification have already been
                // applied.
                var result = instantiatedBuff as T;
                if (result != null) return result;
                Debug.LogError("버프 값 반환에 실패하였음. 버프 타입 관련 문제 있음");
                return null;
            }
            // The instance is spawned at this unit's position with no parent.
            var b = Instantiate(buffPrefab, transform.position, Quaternion.identity);
            b.Initialize(caster ? caster : this, this,amplified);
            // Subscribing before storing lets the buff clear its own dictionary entry through
            // RemoveBuff whenever it is destroyed.
            b.onDestroy += RemoveBuff;
            
            buffs.Add(b.ID, b);
            OnAddedBuff?.Invoke(b);
            return b;
        }

        public void ForcedEndBuff(string buffID)
        {
            // Unknown IDs are ignored.
            if(buffs.ContainsKey(buffID))
            {
                var buff = buffs[buffID];
                ForcedEndBuff(buff);
            }
        }
        
        public CharacterBuff GetBuffInstanceByPrefab(CharacterBuff prefab)
        {
            if(buffs.ContainsKey(prefab.ID))
            {
                return buffs[prefab.ID];
            }
            else
            {
                return null;
            }
        }

        //중앙 집중방식으로 바꾸면서 최적화 이슈가 있지 않을까 싶었으나, 버프 <-> 대상자 의 통신이 등록이 아닌 외부에서 처리하므로 전혀 상관 없다.
        void RemoveBuff(CharacterBuff instantiatedBuff) //매개변수로 넘어오는 버프는 관리자가 붙여준 iD를 갖고 있을 것임..
        {
            if(instantiatedBuff)
            {
                // Unsubscribes and removes the entry before raising OnRemovedBuff, so listeners
                // already see the dictionary without this buff.
                instantiatedBuff.onDestroy -= RemoveBuff;
                buffs.Remove(instantiatedBuff.ID);
                OnRemovedBuff?.Invoke(instantiatedBuff);
            }
        }
        #endregion

        #region 버프 개별로 관리하기
        public void ForcedEndBuff(CharacterBuff instantiatedBuff)
        {
            if(buffs.ContainsKey(instantiatedBuff.ID))
            {
                // Ends the instance stored under that ID, which may be a different object from the
                // one passed in; a buff whose ID is not stored is left alone.
                buffs[instantiatedBuff.ID].Destroy();
            }
        }
        
        public void ClearBuffs()
        {
            if(buffs.Count <= 0) //비어있다면 리턴
                return;

            Debug.Log("Clear all buff");
            // Iterates over a copy of the keys, so entries removed while the buffs end do not
            // disturb the loop.
            var keys = new List<string>(buffs.Keys);
            for(int i = 0; i < keys.Count; i++)
            {
                ForcedEndBuff(buffs[keys[i]]); 
            }
        }
        #endregion
        #endregion
        #endregion


        #region write log
        public void WriteLog(string log, Color color)
        {
            OnWriteLog?.Invoke(log, color);
        }

        public void WriteSystemMessage(string message, float time, bool showTimer)
        {
            OnWriteSystemMessage?.Invoke(message, time, showTimer);
        }
        #endregion

        #region Inventory.
        public void SellToShop(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y)
        {
            // On the server the sale runs at once; a client sends the command version with the
            // same arguments. The other trade entry points below work the same way.
            if (isServer)
                ServerSellToShop(shop, safe, x, y);
            else
                CmdSellToShop(shop, safe, x, y);
        }

        [Server]
        void ServerSellToShop(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y)
        {
            // Looks up the item at cell (x, y) of this unit's inventory; an empty cell makes no
            // sale.
            var item = Inventory.FindItem(x, y);

            if(item != null)
            {
                // The sell price depends on the Negotiation stats of the shop and of this unit,
                // passed in that order.
                var targetItemSellPrice = ItemDatabase.GetItemSellPrice(item.Entity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));

                // The shop pays: its money drops by the price and this unit's money rises by the
                // same amount.
                shop.SubMoney(targetItemSellPrice);
                AddMoney(targetItemSellPrice);

                // The instance ID and entity are read before the decrease, which can remove the
                // item from the cell.
                var instanceId = item.InstanceID;
                var itemEntity = item.Entity;
                Inventory.DecreaseItemQuantity(x, y, 1);
                // Exactly one unit moves into the shop's inventory, keeping its instance ID.
                safe.AddItem(new ItemMetadata(instanceId, itemEntity.id, 1), 0, true, false);
            
                if(DungeonManager.Instance) DungeonManager.Instance.UnboundOnServer(instanceId);
            }
        }

        public void SellSubBagItemToShop(UnitAvatar shop, GridInventory safe, sbyte subBagX)
        {
            if (isServer)
                ServerSellSubBagItemToShop(shop, safe, subBagX);
            else
                CmdSellSubBagItemToShop(shop, safe, subBagX);
        }

        [Server]
        void ServerSellSubBagItemToShop(UnitAvatar shop, GridInventory safe, sbyte subBagX)
        {
            // subBagMatrix is keyed by sub-bag slot; an empty slot or an unknown entity ID makes
            // no sale.
            if (!Inventory.subBagMatrix.TryGetValue(subBagX, out var itemData))
                return;
            var itemEntity = ItemDatabase.FindItemById(itemData.entityID);
            if (!itemEntity)
                return;

            var itemSellPrice = ItemDatabase.GetItemSellPrice(itemEntity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));

            shop.SubMoney(itemSellPrice);
            AddMoney(itemSellPrice);

            Inventory.ServerDecreaseSubBagItemQuantity(subBagX, 1);
            safe.AddItem(new ItemMetadata(itemData.instanceID, itemData.entityID, 1), 0, true, false);

            if(DungeonManager.Instance) DungeonManager.Instance.UnboundOnServer(itemData.instanceID);
        }

        #region 상점에서 아이템 구매

        //상점에서 아이템 구매
        public void BuyFromShop(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y, sbyte myInventoryX, sbyte myInventoryY)
        {
            if (isServer)
                ServerBuyFromShop(shop, safe, x, y, myInventoryX, myInventoryY);
            else
                CmdBuyFromShop(shop, safe, x, y, myInventoryX, myInventoryY);
        }
        
        [Server]
        private void ServerBuyFromShop(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y, sbyte myInventoryX, sbyte myInventoryY)
        {
            // Here the item comes from the shop's inventory, safe, at cell (x, y).
            var item = safe.FindItem(x, y);

            if (item == null)
                return;

            var itemEntity = item.Entity;
            // failType stays 0 when no place was found; 1 means a merge onto an existing stack and
            // 2 means adding the item anew.
            var failType = 0; //실패사유
            // A max stack count above 1 marks a stackable type.
            var maxStackCount = ItemDatabase.MaxStackCount(itemEntity.type);
            if (maxStackCount > 1)
            {
                //중첩 가능한 아이템이면 우선 인벤토리에 있는지 검사
                if (!Inventory.HasItem(itemEntity, out _, out _, out _))
                {
                    //서브가방에 있는지 검사
                    if (Inventory.TryGetSubBagItem(itemEntity.id, out var subBagX, out var subBagItemData))
                    {
                        // A stackable item that is not in the grid but is in a sub bag stacks
                        // there when the slot has room or the inventory has UnlimitedStackCount;
                        // for example, with a maximum of 5 and 5 held, the purchase is refused.
                        if (!Inventory.UnlimitedStackCount && subBagItemData.quantity + 1 > maxStackCount)
                        {
                            Debug.LogError("Buy Failed : SubBag stack limit");
                            return;
                        }

                        var itemBuyPrice = ItemDatabase.GetItemBuyPrice(item.Entity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
                        GiveMoney(shop, itemBuyPrice);

                        var instanceID = item.InstanceID;
                        safe.DecreaseItemQuantity(x, y, 1);
                        Inventory.ServerAddItemToSubBag(new ItemMetadata(instanceID, itemEntity.id, 1), subBagX, false, false);
                        return;
                    }
                }
            }
                
            
            if (Inventory.HasItem(itemEntity, out var itemX, out var itemY, out var quantity)) //이미 아이템이 존재하는 경우
            {
                // Merges only while the stack has room: with a maximum of 5 and 3 held, the target
                // becomes that stack's cell.
                if (maxStackCount > 1 && maxStackCount > quantity) //아이템 최대 수량을 넘지 않은 경우 병합
                {
                    failType = 1;
                    myInventoryX = itemX;
                    myInventoryY = itemY;
                }
                else if (itemEntity.type == EItemType.Charm)
                {
                    // A charm already held while uniquePairCount is above zero goes to the first
                    // free place, marked (-1, -1).
                    if (Inventory.uniquePairCount > 0)
                    {
                        failType = 2;
                        myInventoryX = -1;
                        myInventoryY = -1;
                    }
                    else
                    {
                        // Otherwise a held charm gets a place only when TryGetUniqueEffect fails;
                        // when it succeeds, failType stays 0 and the purchase is refused.
                        if (!Inventory.TryGetUniqueEffect(itemEntity, out var charm))
                        {
                            failType = 2;
                            
                            // The requested cell is kept if it is empty; an occupied cell becomes
                            // (-1, -1), meaning any free place.
                            if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                            {
                                myInventoryX = -1;
                                myInventoryY = -1;   
                            }   
                        }
                        
                        
                    }
                        
                }
                else
                {
                    failType = 2;
                    
                    if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                    {
                        myInventoryX = -1;
                        myInventoryY = -1;
                    }
                }
                    
            }
            else if (Inventory.GetEmptySlotCount(itemEntity.type) > 0) //해당 아이템을 인벤토리에 넣을 공간이 있는 경우
            {
                // Reached when no copy is held but there are empty slots for this type.
                failType = 2;
                    
                if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                {
                    myInventoryX = -1;
                    myInventoryY = -1;
                }
            }
            else if (itemEntity.type == EItemType.Charm && Inventory.uniquePairCount > 0)
            {
                // A charm can still be bought with no empty slot while uniquePairCount is above
                // zero.
                failType = 2;
                myInventoryX = -1;
                myInventoryY = -1;
            }

            if (failType == 0)
            {
                Debug.LogError("Buy Failed : Inventory Full");
                return;
            }

            // The price is paid only once a place is settled, and before the shop's copy is
            // decreased.
            var buyPrice = ItemDatabase.GetItemBuyPrice(item.Entity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
            GiveMoney(shop, buyPrice);

            var myInstanceID = item.InstanceID;
            safe.DecreaseItemQuantity(x, y, 1);

            // (-1, -1) lets AddItem pick the place; any other cell, including a merge target, goes
            // through AddItemAtPosition.
            if (myInventoryX == -1 && myInventoryY == -1)
                Inventory.AddItem(new(myInstanceID, itemEntity.id, 1),0,true,false);
            else
                Inventory.AddItemAtPosition(new(myInstanceID, itemEntity.id, 1), new(myInventoryX, myInventoryY),0,true,false);
        }

        public void BuyFromShopToSubBag(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y, sbyte subBagX)
        {
            if (isServer)
                ServerBuyFromShopToSubBag(shop, safe, x, y, subBagX);
            else
                CmdBuyFromShopToSubBag(shop, safe, x, y, subBagX);
        }
        
        [Server]
        private void ServerBuyFromShopToSubBag(UnitAvatar shop, GridInventory safe, sbyte x, sbyte y, sbyte subBagX)
        {
            var item = safe.FindItem(x, y);

            if (item == null)
                return;

            var itemEntity = item.Entity;
            var maxStackCount = ItemDatabase.MaxStackCount(itemEntity.type);
            if (maxStackCount > 1)
            {
                // A stackable item already in the grid merges there instead of going to the sub
                // bag, as long as the stack has room.
                if (Inventory.HasItem(itemEntity, out var mergeInventoryX, out var mergeInventoryY, out var quantity)) //이미 가방에 아이템이 존재하는 경우 가방으로 합치기
                {
                    if (!Inventory.UnlimitedStackCount && quantity + 1 > maxStackCount)
                    {
                        Debug.LogError("Buy Failed : Stack limit");
                        return;
                    }

                    var itemBuyPrice = ItemDatabase.GetItemBuyPrice(itemEntity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
                    GiveMoney(shop, itemBuyPrice);

                    var instanceID = item.InstanceID;
                    safe.DecreaseItemQuantity(x, y, 1);
                    Inventory.AddItemAtPosition(new(instanceID, itemEntity.id, 1), new(mergeInventoryX, mergeInventoryY), 0, true, false);
                    return;
                }
                
                // A stackable item already in a sub-bag slot overrides the requested slot.
                if (Inventory.TryGetSubBagItem(itemEntity.id, out var itemSubBagX, out _))
                {
                    subBagX = itemSubBagX;
                }
                
            }

            // The slot is checked after any override, so an overridden slot is range-checked too.
            if (subBagX < 0 || subBagX >= Inventory.numberOfSubBagStorage)
            {
                Debug.LogError("Buy Failed : SubBag slot out of range");
                return;
            }

            if (Inventory.subBagMatrix.TryGetValue(subBagX, out var occupiedItemData))
            {
                // An occupied slot accepts only the same entity, of a stackable type, with room
                // for one more.
                var canStack = occupiedItemData.entityID == itemEntity.id && maxStackCount > 1 &&
                               (Inventory.UnlimitedStackCount || occupiedItemData.quantity + 1 <= maxStackCount);

                if (!canStack)
                {
                    Debug.LogError("Buy Failed : SubBag slot occupied");
                    return;
                }
            }

            var price = ItemDatabase.GetItemBuyPrice(itemEntity, shop.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
            GiveMoney(shop, price);

            var instanceId = item.InstanceID;
            safe.DecreaseItemQuantity(x, y, 1);
            Inventory.ServerAddItemToSubBag(new(instanceId, itemEntity.id, 1), subBagX, false, false);
        }
        
        #endregion

        #region 거래 시작
        
        [Server]
        void ServerTradeBegin(string socialID)
        {
            OnTradeBeginServerside?.Invoke(socialID);
        }
        
        #endregion

        #region 상점에서 리플레시 충전재 구매

        //상점에서 리플레시 충전재 구매
        [Client]
        public void BuyReplenishmentFromShop(UnitAI_NewBasic shop, int idx, int myInventoryX, int myInventoryY)
        {
            // Runs on the client and takes an index into the shop's replenishments list; an entry
            // already marked purchased cannot be bought twice.
            if(idx < 0 || idx >= shop.replenishments.Count)
            {
                Debug.LogError("BuyReplenishmentFromShop : idx is out of range");
                return;
            }
            
            var replenishItem = shop.replenishments[idx]; //넘어온 인덱스로 상점의 충전재 목록에서 아이템 탐색
            if(replenishItem == null || replenishItem.purchased)
                return;

            ItemEntity targetItem = ItemDatabase.FindItemById(replenishItem.entityID); //불러온 아이템

            if(targetItem == null)
            {
                Debug.LogError("BuyReplenishmentFromShop : itemEntity is null");
                return;
            }

            // The placement rules match ServerBuyFromShop, with failType carrying the same
            // meanings.
            var failType = 0;
            var maxStackCount = ItemDatabase.MaxStackCount(targetItem.type);
            if (Inventory.HasItem(targetItem, out var itemX, out var itemY, out var quantity)) //이미 아이템이 존재하는 경우
            {
                if (maxStackCount > 1 && maxStackCount > quantity) //최대 스택 한도보다 적은 경우
                {
                    failType = 1;                                        //합치기 타입 할당
                    myInventoryX = itemX;                                //아이템이 있는 위치로 기입
                    myInventoryY = itemY;                                //아이템이 있는 위치로 기입
                }
                else if (targetItem.type == EItemType.Charm)
                {
                    if (Inventory.uniquePairCount > 0)
                    {
                        failType = 2;                                    //고유효과 부적이 아니면서, 고유 부적 개수가 있으면 생성불가
                        myInventoryX = -1;
                        myInventoryY = -1;
                    }
                    else
                    {
                        if (!Inventory.TryGetUniqueEffect(targetItem, out var charm))
                        {
                            failType = 2;                                    //종류가 다른 부적이 있다면 추가 불가
                            if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                            {
                                myInventoryX = -1;
                                myInventoryY = -1;   
                            }   
                        }
                        
                        
                    }
                        
                }
                else
                {
                    failType = 2;
                    
                    
                    if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                    {
                        myInventoryX = -1;
                        myInventoryY = -1;
                    }
                }
                    
            }
            else if (Inventory.GetEmptySlotCount(targetItem.type) > 0) //해당 아이템을 인벤토리에 넣을 공간이 있는 경우
            {
                failType = 2;
                    
                if (Inventory.FindItem(new(myInventoryX, myInventoryY)) != null)
                {
                    myInventoryX = -1;
                    myInventoryY = -1;
                }
            }
            else if (targetItem.type == EItemType.Charm && Inventory.uniquePairCount > 0)
            {
                failType = 2;
                myInventoryX = -1;
                myInventoryY = -1;
            }
            
            if (failType == 0)
            {
                Debug.LogError("Buy Failed : Inventory Full");
                return;
            }

            // The entry is marked purchased before payment and before the item is added.
            replenishItem.purchased = true;
            var buyPrice = ItemDatabase.GetItemBuyPrice(targetItem, shop.Avatar.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
            GiveMoney(shop.Avatar, buyPrice);

            if (myInventoryX == -1 && myInventoryY == -1) //아예 새로 생성된 아이템 아래 함수로 인벤을 갱신
                Inventory.AddItemsWithGenerateInstanceID(UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                    new[] { new ItemMetadata(-1, targetItem.id, 1) }, true, false);
            else
            {
                // Both paths pass a random int from the whole int range to the instance-ID
                // generating add, with -1 as the instance ID in the metadata.
                Inventory.AddItemAtPositionWithGenerateInstanceID(
                    UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                    new(-1, targetItem.id, 1), new(myInventoryX, myInventoryY), 0, true, false);
            }
            
        }

        [Client]
        public void BuyReplenishmentFromShopToSubBag(UnitAI_NewBasic shop, int idx, sbyte subBagX)
        {
            if (idx < 0 || idx >= shop.replenishments.Count)
            {
                Debug.LogError("BuyReplenishmentFromShopToSubBag : idx is out of range");
                return;
            }

            var replenishItem = shop.replenishments[idx];
            if (replenishItem == null || replenishItem.purchased)
                return;

            ItemEntity targetItem = ItemDatabase.FindItemById(replenishItem.entityID);
            if (targetItem == null)
            {
                Debug.LogError("BuyReplenishmentFromShopToSubBag : itemEntity is null");
                return;
            }

            // The sub-bag slot must be in range and empty; unlike the server version, nothing
            // stacks into an occupied slot here.
            if (subBagX < 0 || subBagX >= Inventory.numberOfSubBagStorage || Inventory.subBagMatrix.ContainsKey(subBagX))
            {
                Debug.LogError("Buy Failed : SubBag slot unavailable");
                return;
            }

            replenishItem.purchased = true;
            var buyPrice = ItemDatabase.GetItemBuyPrice(targetItem, shop.Avatar.GetCustomStat(ECustomStat.Negotiation), GetCustomStat(ECustomStat.Negotiation));
            GiveMoney(shop.Avatar, buyPrice);

            Inventory.AddItemToSubBagWithGenerateInstanceID(
                UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                new(-1, targetItem.id, 1), subBagX);
        }
        #endregion
        #endregion


        #region 무적

        #region Super Invulnerable Area
        public void StartReviveInvulnerable()
        {
            isReviveInvulnerable = true;
            
            // Restarts reviveInvulnerableTimer at the moment the flag turns on.
            reviveInvulnerableTimer.SetTimer(0);
        }
        #endregion

        public void StartTempInvulnerable(float time)
        {
            isTempInvulnerable = true;
            
            // Restarts tempInvulnerableTimer and then sets its length to time.
            tempInvulnerableTimer.SetTimer(0);
            tempInvulnerableTimer.time = time;
        }
        
        public void StartLifeInvincible()
        {
            // Start and Stop must alternate; a second Start or Stop in a row logs an error and
            // changes nothing.
            if (isLifeInvincibleApplied)
            {
                Debug.LogError("이미 다중 목숨 무적이 활성화 되어 있는 상황입니다.");
                return;
            }
            
            isLifeInvincibleApplied = true;
        }
        
        public void StopLifeInvincible()
        {
            if (!isLifeInvincibleApplied)
            {
                Debug.LogError("이미 다중 목숨 무적이 꺼져 있습니다.");
                return;
            }
                
            
            isLifeInvincibleApplied = false;
        }
        
        public void StartDodgeInvincible(EDodgeInvincibleType invincibleType)
        {
            switch (invincibleType)
            {
                case EDodgeInvincibleType.Dodge:
                    // Dodge is a plain on/off flag. Counter and Parry are sbyte counts raised by
                    // each Start and lowered by each Stop, written through their Network setters,
                    // so overlapping sources keep the state until all have stopped.
                    isDodgeInvincibleApplied.SetValue(true);
                    break;
                case EDodgeInvincibleType.Counter:
                    NetworkisCounterInvincibleApplied = (sbyte)(isCounterInvincibleApplied + 1);
                    break;
                case EDodgeInvincibleType.Parry:
                    NetworkparryInvincibleApplied = (sbyte)(parryInvincibleApplied + 1);
                    break;
            }
        }
        
        public void StopDodgeInvincible(EDodgeInvincibleType invincibleType)
        {
            switch (invincibleType)
            {
                case EDodgeInvincibleType.Dodge:
                    isDodgeInvincibleApplied.SetValue(false);
                    break;
                case EDodgeInvincibleType.Counter:
                    NetworkisCounterInvincibleApplied = (sbyte)(isCounterInvincibleApplied - 1);
                    break;
                case EDodgeInvincibleType.Parry:
                    NetworkparryInvincibleApplied = (sbyte)(parryInvincibleApplied - 1);
                    break;
            }
        }

        public void StartProtect()
        {
            // A count, so each StartProtect needs a matching StopProtect; the same holds for the
            // invulnerable count below.
            protectCount++;
        }

        public void StopProtect()
        {
            protectCount--;
        }

        public void StartInvulnerable()
        {
            invulnerableCount++;
        }

        public void StopInvulnerable()
        {
            invulnerableCount--;
        }

        #endregion

    #region Leader & Follower Logic

    [Server]
    public void SetLeader(UnitAvatar leader, bool autoDisableLeaderOnDie = true)
    {
        // Setting the same leader returns early, which also leaves autoDisableLeaderOnDie
        // unchanged.
        if(NetworkLeader == leader)
            return;

        var old = NetworkLeader;
        NetworkLeader = leader;
        // OnChangeLeader moves this unit from the old leader's followers to the new one's and
        // raises both events; a null on either side is skipped.
        OnChangeLeader(old, NetworkLeader);

        this.autoDisableLeaderOnDie = autoDisableLeaderOnDie;
    }

    protected virtual void OnChangeLeader(UnitAvatar oldLeader, UnitAvatar newLeader)
    {
        if(oldLeader)
        {
            oldLeader.followers.Remove(this);
            oldLeader.OnFollowerRemovedServerside?.Invoke(this);
        }

        if(newLeader)
        {
            newLeader.followers.Add(this);
            newLeader.OnFollowerAddedServerside?.Invoke(this);
        }
    }

    #endregion

    public void CreateEmoji(EEmoji emoji, bool useActorSize = false)
    {
        // The emoji is offset to the side by half the unit's x scale.
        var emojiSpawnOffset = new Vector3(transform.localScale.x * 0.5f, -0.0001f);

        SpriteFx targetInstance;
        // Emoji values without a case fall back to the sweat effect.
        switch (emoji)
        {
            case EEmoji.Surprise:
                targetInstance = SpriteFx.Pool.Spawn("Emoji-Surprised", transform.position + emojiSpawnOffset); 
                break;
            case EEmoji.Question:
                targetInstance = SpriteFx.Pool.Spawn("Emoji-Wonder", transform.position + emojiSpawnOffset); 
                break;
            case EEmoji.Talk:
                targetInstance = SpriteFx.Pool.Spawn("Emoji-Talk", transform.position + emojiSpawnOffset); 
                break;
            case EEmoji.Speechless:
                targetInstance = SpriteFx.Pool.Spawn("Emoji-Speechless", transform.position + emojiSpawnOffset); 
                break;
            default:
                targetInstance = SpriteFx.Pool.Spawn("Emoji-Sweat", transform.position + emojiSpawnOffset); 
                break;
        }

        if (targetInstance)
        {
            // The body height is the actor's YPos plus its height when asked for and an actor
            // exists; otherwise it is 0.5.
            if (useActorSize && TopdownActor != null)
                targetInstance.SetBodyYPos(TopdownActor.YPos + TopdownActor.size.y);
            else 
                targetInstance.SetBodyYPos(0.5f);

            // Parented to the unit so the emoji moves with it.
            targetInstance.SetParent(transform);
        }
    }

    public virtual UI_SpeechBubble CreateSpeechBubble(string context, string name, bool showName, float time, bool hasPoint = true)
    {
        // A unit has only one bubble: a new one despawns the current one first.
        if (currentSaying)
            currentSaying.Despawn();

        currentSaying = CreateSpeechBubble(speechBubbleType, this.transform, TopdownActor, name, context, showName, time, hasPoint);

        return currentSaying;
    }
    
    public virtual UI_SpeechBubble CreateSpeechBubbleCustomPosition(Vector3 position, string context, string name, bool showName, float time, bool hasPoint = true)
    {
        if (currentSaying)
            currentSaying.Despawn();

        var actorOffset = 0f;
        // Without a TopdownActor, the bubble gets no height offset.
        if (TopdownActor)
            actorOffset = TopdownActor.YPos + TopdownActor.size.y;
        
        currentSaying = CreateSpeechBubbleCustomPosition(position, speechBubbleType, actorOffset, name, context, showName, time, hasPoint);

        return currentSaying;
    }

    public void SkipCurrentSpeechBubble()
    {
        if (!currentSaying)
            return;

        // The first call finishes the text; once IsEOS is true, the next call removes the bubble.
        if (currentSaying.IsEOS)
        {
            DestroyCurrentSpeechBubble();
        }
        else
        {
            currentSaying.Skip();
        }
    }

    public void DestroyCurrentSpeechBubble()
    {
        if (currentSaying)
        {
            // Despawns only a bubble that is still spawned, but always forgets the reference.
            if (currentSaying.IsSpawned)
            {
                currentSaying.Despawn();
            }
            currentSaying = null;
        }
    }
}

/*
 * Holds a fixed number of item slots plus a money balance, and announces every change through
 * events. Each slot holds an ItemOwnInstance, or null when empty. Adding stacks onto a slot with
 * the same entity before taking the first empty one, and removing or using a whole stack sets the
 * slot back to null, so handlers of OnItemUpdated and OnItemUsed may receive null as the item.
 * Money only grows through AddMoney and shrinks through UseMoney.
 */
using System.Collections.Generic;
using UnityEngine;

public class InventoryInstance
{
    public event System.Action<ItemOwnInstance, int> OnItemAdded;
    public event System.Action<ItemOwnInstance, int> OnItemUsed;
    public event System.Action<ItemOwnInstance, int> OnItemUpdated;
    public event System.Action<int> OnMoneyChanged;

    /// <summary>
    /// Its length is set once in the constructor and nothing here changes it; null marks an empty
    /// slot.
    /// </summary>
    private List<ItemOwnInstance> slot = new();

    public int ItemSlotCount => slot.Count;
    public int Money { get; private set; } = 0;

    public int EmptySlotCount
    {
        get
        {
            int count = 0;
            foreach (ItemOwnInstance item in slot)
            {
                if (item == null) count++;
            }

            return count;
        }
    }

    public int NonEmptyItemCount
    {
        get
        {
            int count = 0;
            foreach (ItemOwnInstance item in slot)
            {
                if (item != null) count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Index of the first empty slot, or -1 when every slot is filled.
    /// </summary>
    public int EmptyItemIdx
    {
        get
        {
            for(int i = 0; i < slot.Count; i++)
            {
                if(slot[i] == null) return i;
            }

            return -1;
        }
    }

    /// <summary>
    /// Fills defaultStorage null slots, then starts the balance at 10 through AddMoney; no handler
    /// can be subscribed yet, so that event reaches no one.
    /// </summary>
    public InventoryInstance(int defaultStorage)
    {
        for (int i = 0; i < defaultStorage; i++)
        {
            slot.Add(null);
        }

        AddMoney(10);
    }

    public ItemOwnInstance GetItem(int idx)
    {
        if (idx < 0 || idx >= slot.Count) return null; 

       return slot[idx];
    }

    /// <summary>
    /// Splits the stack when it holds more than asked, otherwise takes the whole stack. With 5 in
    /// the slot, removing 2 leaves 3 and returns a new instance of 2, while removing 5 or 7 clears
    /// the slot and returns the original 5-stack object.
    /// </summary>
    public ItemOwnInstance RemoveItem(int idx, int quantity)
    {
        if (idx < 0 || idx >= slot.Count) return null;

        if (slot[idx].quantity > quantity)
        {
            slot[idx].quantity -= quantity; 

            OnItemUpdated?.Invoke(slot[idx], idx);

            return new ItemOwnInstance(slot[idx].entity, quantity);
        }
        else
        {
            var result = slot[idx];
            slot[idx] = null;

            // The slot is already null here, so handlers get null for this index.
            OnItemUpdated?.Invoke(slot[idx], idx);
            return result;
        }        
    }

    /// <summary>
    /// Prefers the first slot already holding the same entity, then the first empty one; returns
    /// false only when neither exists.
    /// </summary>
    public bool CreateItem(ItemEntity item, int quantity)
    {
        int slotNumber = -1;
        for(int i = 0; i < slot.Count; i++)
        {
            if (slot[i] != null && slot[i].entity == item)
            {
                slotNumber = i;
                break;
            }
        }
        if (slotNumber == -1)
        {
            for(int i = 0; i < slot.Count; i++)
            {
                if(slot[i] == null) 
                {
                    slotNumber = i;
                    break;
                }
            }
        }
        if (slotNumber != -1)
        {
            CreateItemInIdx(slotNumber, item, quantity);
            return true;
        }
        return false;
    }

    void CreateItemInIdx(int idx, ItemEntity item, int quantity)
    {
        if (idx < 0 || idx >= slot.Count) return;

        if (item == null)
        {
            Debug.LogError("Null 아이템은 추가할 수 없습니다."); 
            return;
        }

        // An empty slot gets a new instance; an occupied one must hold the same entity, and then
        // only its quantity grows.
        if (slot[idx] == null)
        {
            slot[idx] = new ItemOwnInstance(item, quantity);
        }
        else
        {
            if (item != slot[idx].entity)
            {
                Debug.LogError("이미 아이템이 존재하는 슬롯에 추가로 넣을 수 없습니다.");
                return;
            }

            slot[idx].quantity += quantity;
        }

        Debug.Log($"idx({idx})에 아이템 추가 : {slot[idx].entity}");
        OnItemAdded?.Invoke(slot[idx], idx);
        OnItemUpdated?.Invoke(slot[idx], idx);
    }

    /// <summary>
    /// Finds the slot CreateItem would use without changing anything; returns -1 for a null item or
    /// when no slot fits.
    /// </summary>
    public int TryAddItem(ItemEntity item, int quantity)
    {
        int slotNumber = -1;
        if (item != null)
        {
            for (int i = 0; i < slot.Count; i++)
            {
                if (slot[i] != null && slot[i].entity == item)
                {
                    slotNumber = i;
                    break;
                }
            }
            if (slotNumber == -1)
            {
                for (int i = 0; i < slot.Count; i++)
                {
                    if (slot[i] == null)
                    {
                        slotNumber = i;
                        break;
                    }
                }
            }
        }

        return slotNumber;
    }

    public void AddItemInIdx(int idx, ItemOwnInstance item)
    {
        if (idx < 0 || idx >= slot.Count) return;

        if (item == null)
        {
            Debug.LogError("Null 아이템은 추가할 수 없습니다.");
            return;
        }

        // An empty slot stores the passed instance object itself, while a matching stack only
        // absorbs its quantity.
        if (slot[idx] == null)
        {
            slot[idx] = item;
        }
        else
        {
            if (item.entity != slot[idx].entity)
            {
                Debug.LogError("이미 아이템이 존재하는 슬롯에 추가로 넣을 수 없습니다.");
                return;
            }

            slot[idx].quantity += item.quantity;
        }

        Debug.Log($"idx({idx})에 아이템 추가 : {slot[idx].entity}");
        OnItemAdded?.Invoke(slot[idx], idx);
        OnItemUpdated?.Invoke(slot[idx], idx);
    }

    public bool UseItem(int idx, int quantity = 1)
    {
        if (slot[idx] == null)
        {
            Debug.LogError("빈 슬롯입니다. 사용할 수 있는 아이템이 없습니다.");
            return false;
        }

        if (slot[idx].quantity < quantity)
        {
            Debug.LogError("아이템 갯수가 모자랍니다.");

            return false;
        }

        // A quantity reaching exactly 0 empties the slot, so both events then carry null.
        slot[idx].quantity -= quantity;

        if (slot[idx].quantity == 0)
        {
            slot[idx] = null;
        }

        OnItemUpdated?.Invoke(slot[idx], idx);
        OnItemUsed?.Invoke(slot[idx], idx);
        return true;
    }

    /// <summary>
    /// Reports only the first slot holding the entity; idx is 0 when nothing is found, so read it
    /// only after a true result.
    /// </summary>
    public bool HasItem(ItemEntity item, out int idx, out int quantity)
    {
        quantity = 0;
        idx = 0;

        for(int i = 0; i < slot.Count; i++)
        {
            if (slot[i] != null && slot[i].entity == item)
            {
                idx = i;
                quantity = slot[i].quantity;
                return true;
            }
        }

        return false;
    }

    public void Swap(int idxLeft, int idxRight)
    {
        ItemOwnInstance temp = slot[idxLeft];
        slot[idxLeft] = slot[idxRight];
        slot[idxRight] = temp;

        OnItemUpdated?.Invoke(slot[idxLeft], idxLeft);
        OnItemUpdated?.Invoke(slot[idxRight], idxRight);
    }

    public bool CanUseMoney(int money)
    {
        if(Money >= money)
        {
            return true;
        }

        return false;
    }

    public void AddMoney(int money)
    {
        if(money < 0)
        {
            throw new System.Exception("음수의 재화는 획득할수 없습니다.");
        }

        Money += money;

        OnMoneyChanged?.Invoke(Money);
    }

    /// <summary>
    /// The balance is deducted and OnMoneyChanged fires before the check, so an overdraft throws
    /// after the negative balance is already stored; CanUseMoney tests the same bound beforehand.
    /// </summary>
    public void UseMoney(int money)
    {
        Money -= money;

        OnMoneyChanged?.Invoke(Money);

        if (Money < 0)
        {
            throw new System.Exception("재화 사용 허용치를 초과했습니다.");
        }    
    }
}

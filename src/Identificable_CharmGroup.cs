/*
 * Picks an identification target from all charms whose resource prefab carries a Charm_Basic
 * component, using a Random seeded by the item's InstanceID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

public class Identificable_CharmGroup : IdentifiableItem
{
    public string targetCharmGroup = "BOLTMAGIC";
    public override ItemEntity RequestItem()
    {
        Random random = new Random(Item.InstanceID);

        ItemEntity[] items = ItemDatabase.GetAllCharm();
        List<ItemEntity> target = new List<ItemEntity>();

        foreach(ItemEntity entity in items)
        {
            // Entries without a prefab are skipped before the component lookup.
            if(entity.resourcePrefab && entity.resourcePrefab.GetComponent<Charm_Basic>())
                target.Add(entity);
        }
        return target.GetRandom(random);
    }
}

/*
 * Subclass whose RequestItem always returns null, so Identify on it ends without identifying.
 */
using System;
using UnityEngine;
using Random = System.Random;

public class IdentifiableItem_Rarity : IdentifiableItem
{
    public EItemRarity rarity;

    public override ItemEntity RequestItem()
    {
        Random random = new Random(Item.InstanceID);        

        return null;
    }
}

/*
 * Turns a unit's death into server-spawned pickups. It subscribes to the UnitAvatar's OnDie in
 * Awake, and the first death on the server runs three independent rolls: EXP orbs for every
 * player, a random number of coins, and at most one item. Prefabs are loaded by name from
 * Resources on each death. Spawners change the money chance and the EXP bonuses between spawn and
 * death.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Drops EXP, coins and items where its unit dies (server only). Spawners tune it per unit:
/// randomDropMoneyPercent and the EXP bonus.
/// </summary>
[RequireComponent(typeof(UnitAvatar))]
public class DropItemOnDie : MonoBehaviour
{
    [Header("EXP")]
    // Given to every player, split into orbs of up to 100.
    public int exp = 10;

    [Header("Money")]
    // Chance, 0 to 100, that the unit drops coins at all.
    public float randomDropMoneyPercent = 30f;
    /// <summary>
    /// Both bounds are inclusive, because DropMoney adds 1 to the maximum.
    /// </summary>
    public int minMoneyCount = 1;
    public int maxMoneyCount = 3;
    public int moneyAmount = 10;

    [Header("Item")]
    public float itemDropPercent = 0f;
    /// <summary>
    /// One entry is picked with equal chance when the item roll succeeds; an empty list never
    /// drops.
    /// </summary>
    public List<ItemEntity> dropItems = new List<ItemEntity>();

    /// <summary>
    /// Both bonuses start at 0 and change only through SetEXPBonus, which replaces them instead of
    /// adding to them.
    /// </summary>
    private int expBonus;
    private int expBonusPercent;
    private UnitAvatar avatar;
    private bool dropped;

    /// <summary>
    /// Adds a flat bonus and a percent bonus to the EXP this unit drops.
    /// </summary>
    public void SetEXPBonus(int bonus, int bonusPercent = 0)
    {
        expBonus = bonus;
        expBonusPercent = bonusPercent;
    }

    /// <summary>
    /// The percent bonus applies to the base EXP plus the flat bonus, with integer division; for
    /// example, exp 10, bonus 5 and 20 percent give 15 + 3 = 18. A negative result is clamped to 0.
    /// </summary>
    public int TotalExp => Mathf.Max(0, (exp + expBonus) + (exp + expBonus) * expBonusPercent / 100);

    private void Awake()
    {
        avatar = GetComponent<UnitAvatar>();
        // Subscribed here and removed in OnDestroy, so a destroyed object does not stay on the
        // avatar's event.
        avatar.OnDie += HandleDie;
    }

    private void OnDestroy()
    {
        if (avatar)
        {
            avatar.OnDie -= HandleDie;
        }
    }

    private void HandleDie(DamageInstance instance)
    {
        // Drops happen only on the server, and only once; a second OnDie changes nothing.
        if (!NetworkServer.active || dropped)
        {
            return;
        }
        dropped = true;

        DropExp();
        DropMoney();
        DropItems();
    }

    private void DropExp()
    {
        int total = TotalExp;
        if (total <= 0)
        {
            return;
        }

        GameObject expPrefab = Resources.Load<GameObject>("Exp");
        GameObject expMiniPrefab = Resources.Load<GameObject>("ExpMini");

        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar)
            {
                continue;
            }

            var target = spawner.PlayerAvatar;
            // Each player's EXPDrop stat adds a percentage, cut down to a whole number; for
            // example, 18 with 50 percent gives 27.
            int parsedExp = total + (int)(total * (target.GetCustomStat(ECustomStat.EXPDrop) / 100f));
            // Splits the amount into orbs of at most 100; 250 becomes 100, 100 and 50.
            for (int i = parsedExp; i > 0; i -= 100)
            {
                int actualExp = Mathf.Min(i, 100);
                // Only a final orb under 100 uses the mini prefab, and only if that prefab loaded.
                GameObject prefab = actualExp < 100 && expMiniPrefab ? expMiniPrefab : expPrefab;
                if (!prefab)
                {
                    // A missing prefab ends the whole EXP drop, including players not reached yet.
                    return;
                }

                var inst = Instantiate(prefab, transform.position, Quaternion.identity);
                var orb = inst.GetComponent<Exp>();
                orb.target = target;
                orb.amount = actualExp;
                // Spawned with the target player's object as owner, so that player's connection
                // holds authority over the orb.
                NetworkServer.Spawn(inst, target.gameObject);
                orb.AddPhysicalForce(Random.insideUnitCircle * 3f, Random.Range(3f, 5f));
            }
        }
    }

    private void DropMoney()
    {
        // Random.Range(0, 100) must land below the percent; at 30, about three deaths in ten drop
        // coins, and at 0, none do.
        if (Random.Range(0f, 100f) >= randomDropMoneyPercent)
        {
            return;
        }

        var moneyPrefab = Resources.Load<GameObject>("Money");
        if (!moneyPrefab)
        {
            return;
        }

        // The integer Random.Range excludes its maximum, so the +1 makes maxMoneyCount reachable;
        // the defaults give 1 to 3 coins.
        int count = Random.Range(minMoneyCount, maxMoneyCount + 1);
        for (int i = 0; i < count; i++)
        {
            var inst = Instantiate(moneyPrefab, transform.position + (Vector3)Random.insideUnitCircle * 0.25f, Quaternion.identity);
            var money = inst.GetComponent<Money>();
            money.amount = moneyAmount;
            NetworkServer.Spawn(inst);
            money.AddPhysicalForce(Random.insideUnitCircle * 5f, Random.Range(6f, 10f));
        }
    }

    private void DropItems()
    {
        // Random.Range never returns less than 0, so an itemDropPercent of 0 never drops.
        if (dropItems.Count == 0 || Random.Range(0f, 100f) >= itemDropPercent)
        {
            return;
        }

        var entity = dropItems[Random.Range(0, dropItems.Count)];
        var lootPrefab = Resources.Load<GameObject>("LootableItem");
        if (!entity || !lootPrefab)
        {
            return;
        }

        var inst = Instantiate(lootPrefab, transform.position, Quaternion.identity);
        // The instance ID comes from a new unseeded System.Random; the item is always created with
        // a quantity of 1.
        inst.GetComponent<Item>().Initialize(ItemDatabase.GenerateInstanceID(new System.Random()), entity.id, 1);
        NetworkServer.Spawn(inst);
    }
}

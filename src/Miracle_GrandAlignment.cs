/*
 * Miracle that lowers the owner's final weapon damage for as long as it is owned, and grants
 * status tiers based on the summed displayed level of PLANET charms in the inventory.
 * SetOwnerInner subscribes to the charm refresh event, caches abilities by id and applies the
 * penalty. Each refresh recomputes the sum, removes statuses for tiers no longer reached and
 * applies newly reached ones, tracking them in appliedAbilities. No tier is applied until the
 * inventory raises that event. DestroyInner undoes the subscription, the applied statuses and the
 * penalty.
 */
using System.Text;
using UnityEngine;

public class Miracle_GrandAlignment : Miracle
{
    [System.Serializable]
    public class Ability
    {
        /// <summary>
        /// Key for cachedAbilities and appliedAbilities.
        /// </summary>
        public string id = "TIER1";
        /// <summary>
        /// Inclusive threshold compared against the summed planet level.
        /// </summary>
        public int targetLevel = 5;
        /// <summary>
        /// Status string handed to StatusDatabase.CreateStatusEntity, both for the effect text and
        /// for the applied status.
        /// </summary>
        public string status = "SUPERPLANET";
    }

    /// <summary>
    /// A percentage, shown as VAL0 with a % sign and subtracted from the FinalWeaponDamage custom
    /// stat only when positive.
    /// </summary>
    public int finalWeaponDamageDecrease = 30;
    public Ability[] abilities = new Ability[0];

    private System.Collections.Generic.Dictionary<string, Ability> cachedAbilities = new System.Collections.Generic.Dictionary<string, Ability>();
    /// <summary>
    /// Statuses currently applied, so that refreshes and DestroyInner can remove exactly these.
    /// </summary>
    private System.Collections.Generic.List<AppliedAbility> appliedAbilities = new System.Collections.Generic.List<AppliedAbility>();

    public LocalizedString template = new LocalizedString("Miracle_Astronomer_EffectTemplate");

    public class AppliedAbility
    {
        public string id;
        public StatusInstance instance;
    }

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[] {
            new Loc.KeywordValue("VAL0", $"{finalWeaponDamageDecrease}%")
        };
    }
    
    public override string GetEffectString()
    {
        StringBuilder stringBuilder = new StringBuilder();

        // Each configured effect gets its own line, colored green, red or yellow by effect type;
        // other types get no tag.
        for (int k = 0; k < effects.Length; k++)
        {
            string startTag = "";
            string endTag = "";
            if (effects[k].effectType == EEffectType.Positive)
            {
                startTag = "<color=green>";
                endTag = "</color>";
            }
            else if (effects[k].effectType == EEffectType.Negative)
            {
                startTag = "<color=red>";
                endTag = "</color>";
            }
            else if (effects[k].effectType == EEffectType.Neutral)
            {
                startTag = "<color=yellow>";
                endTag = "</color>";
            }

            stringBuilder.AppendLine($"{startTag}{BuildEffectString(k)}{endTag}");
        }

        // One line per ability follows, e.g. "- LV5: <status description>", indented by 10.
        foreach (var ability in abilities)
        {
            // A status entity is created here only to produce its description text; it is never
            // targeted or applied.
            string statusDesc = KeywordDatabase.Convert(StatusDatabase.CreateStatusEntity(ability.status).ToString(false, false, true), false, true, true);
            stringBuilder.AppendLine($"-{Loc._("#SeparatorSpace")}<indent=10>LV{ability.targetLevel}{Loc._("#Colon")}{statusDesc}</indent>");
        }

        // Trim drops the newline left by the last AppendLine.
        return stringBuilder.ToString().Trim();
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        Owner.Inventory.OnCharmEffectRefreshedForServer += HandleCharmEffectRefreshed;

        foreach (var ability in abilities)
        {
            // Two abilities with the same id share one cache entry, and the later one in the array
            // wins.
            cachedAbilities[ability.id] = ability;
        }

        if (finalWeaponDamageDecrease > 0)
        {
            // Added as a negative amount here and added back as positive in DestroyInner, so the
            // two must use the same value.
            Owner.AddCustomStat(ECustomStat.FinalWeaponDamage, -finalWeaponDamageDecrease);
        }
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        // Unsubscribing stops later refreshes from applying statuses to an owner this miracle no
        // longer affects.
        Owner.Inventory.OnCharmEffectRefreshedForServer -= HandleCharmEffectRefreshed;

        foreach (var applied in appliedAbilities)
        {
            applied.instance.RemoveStatus();
            applied.instance.ClearTarget();
        }
        appliedAbilities.Clear();

        if (finalWeaponDamageDecrease > 0)
        {
            Owner.AddCustomStat(ECustomStat.FinalWeaponDamage, finalWeaponDamageDecrease);
        }
    }

    private void HandleCharmEffectRefreshed()
    {
        // Example: two PLANET charms at displayed levels 3 and 4 give a sum of 7, so with tiers at
        // 5 and 10 only the tier at 5 qualifies.
        int planetLevelSum = 0;

        for (sbyte w = 0; w < Owner.Inventory.Width; w = (sbyte)(w + 1))
        {
            for (sbyte h = 0; h < Owner.Inventory.Height; h = (sbyte)(h + 1))
            {
                var item = Owner.Inventory.FindItem(w, h);
                // Only cells holding an item with a charm and a PLANET category add to the sum.
                if (item != null && item.Charm && item.Entity.categories.Contains("PLANET"))
                {
                    planetLevelSum += item.Charm.DisplayedLevel;
                }
            }
        }

        var targetAbilities = new System.Collections.Generic.List<string>();
        foreach (var ability in abilities)
        {
            if (planetLevelSum >= ability.targetLevel)
            {
                targetAbilities.Add(ability.id);
            }
        }

        // Runs backwards so RemoveAt doesn't shift entries that are still to be checked.
        for (int i = appliedAbilities.Count - 1; i >= 0; i--)
        {
            if (!targetAbilities.Contains(appliedAbilities[i].id))
            {
                appliedAbilities[i].instance.RemoveStatus();
                appliedAbilities[i].instance.ClearTarget();
                appliedAbilities.RemoveAt(i);
            }
        }

        // Tiers already applied are kept as they are instead of being applied twice.
        foreach (var id in targetAbilities)
        {
            bool alreadyApplied = false;
            foreach (var applied in appliedAbilities)
            {
                if (applied.id == id)
                {
                    alreadyApplied = true;
                    break;
                }
            }

            if (!alreadyApplied)
            {
                var ability = cachedAbilities[id];
                var instance = StatusDatabase.CreateStatusEntity(ability.status);
                instance.SetTarget(Owner);
                instance.ApplyStatus(true);
                var app = new AppliedAbility { id = id, instance = instance };
                appliedAbilities.Add(app);
            }
        }
    }
}

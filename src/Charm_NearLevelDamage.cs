/*
 * Gives an all-damage bonus based on the levels of charms in the eight cells around this item in
 * the inventory. Each neighbour's level, capped at its max level, is multiplied by this charm's
 * per-level factor, and the sum is floored. The applied amount is kept in currentDamageBonus so it
 * can be removed exactly on disable, refresh or recalculation. On clients, a visual object is
 * parked far off-screen and attached to the avatar's body while the effect is enabled.
 */
using UnityEngine;

#region
using static Loc;
using Mirror;
#endregion

public class Charm_NearLevelDamage : Charm_StatusInstance
{
    /// <summary>
    /// Factor per neighbour level, by this charm's level index; index 0 gives no bonus at all.
    /// </summary>
    public float[] allDamageBonusByLevel = new float[] {0f, 1f, 1f, 2f};
    public float localPosition = 0.375f;
    [HeaderAttribute("Visual")] public GameObject visualPrefab;
    public GameObject visualObject;

    /// <summary>
    /// The eight neighbour offsets, orthogonal and diagonal.
    /// </summary>
    static private ItemPosition[] directions = new ItemPosition[]{
        new ItemPosition(-1, 0), new ItemPosition(1, 0),
        new ItemPosition(0, -1), new ItemPosition(0, 1),
        new ItemPosition(-1, -1), new ItemPosition(1, -1),
        new ItemPosition(-1, 1), new ItemPosition(1, 1),
    };
    private UnitAvatar attached;
    private int currentDamageBonus;

	private void Start() {
        if (visualPrefab != null) {
            // Spawned at x = -999 so it sits out of view until an avatar is attached.
            visualObject = Instantiate(visualPrefab, new Vector3(-999, 0), Quaternion.identity);
        }
    }

    private void OnDestroy() {
        if (visualObject != null) {
            Destroy(visualObject);
            visualObject = null;
        }
    }

    protected override void Update_Client() {
		base.Update_Client();

        if (visualObject == null) {
            return;
		}

        var target = NetworkAvatar;
        if (IsEffectEnabled == false) {
            target = null;
        }

        // Reparenting happens only when the target changes, not every frame.
        if (attached != target) {
            attached = target;

            if (attached != null) {
                visualObject.transform.SetParent(attached.TopdownActor.body, false);
                visualObject.transform.localPosition = new Vector3(0, localPosition);
            }
            else { 
                visualObject.transform.SetParent(null, false);
                visualObject.transform.localPosition = new Vector3(-999, 0);
            }
        }
    }

	public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset,
		bool showAllLevel, bool ignoreAvatarStatus) {
		string text;
		if (!showAllLevel) {
			text = allDamageBonusByLevel
				.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString("+0.#;-0.#");
		} else {
			// The upper bound uses "0.#" with no sign, unlike the lower bound.
			text = allDamageBonusByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp)
				.ToString("+0.#;-0.#") + "→" +
			       allDamageBonusByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp)
				       .ToString("0.#");
		}

		return new KeywordValue[] {
			new("DAMAGE", text, GetPositiveColor(virtualLevelOffset)),
		};
	}

	protected override void OnEnabledEffect() {
        base.OnEnabledEffect();

        // Clearing first drops any bonus left from a previous state before the neighbours are
        // re-counted.
        ClearDamageBonus();
        UpdateDamageBonus();    
    }

    protected override void OnDisabledEffect() {
        base.OnDisabledEffect();

        ClearDamageBonus();
    }

    public override void OnCharmEffectRefreshed() {
        base.OnCharmEffectRefreshed();
 
        ClearDamageBonus();
        // A refresh while disabled leaves the bonus at zero.
        if (IsEffectEnabled) {
            UpdateDamageBonus();
        }
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        if (IsEffectEnabled) {
            UpdateDamageBonus();
        }
    }

    private void ClearDamageBonus() {
        if (currentDamageBonus != 0) {
            NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -currentDamageBonus);
            currentDamageBonus = 0;
        }
    }

    private void UpdateDamageBonus() {
        float damage = 0;

        var basePosition = new ItemPosition(Item.XIdx, Item.YIdx);
        foreach (var direction in directions) {
            var targetPosition = basePosition + direction;
            var instance = NetworkAvatar.Inventory.FindItem(targetPosition);
            if (instance != null) {
                if (instance.Charm != null) {
					Charm_Basic charm = instance.Charm;

                    // Neighbour levels above their max count as the max.
                    int linkedItemLevel = Mathf.Min(charm.DisplayedLevel, charm.maxLevel);

                    // The factor comes from this charm's level and the multiplier from the
                    // neighbour's: a factor of 1 with neighbours at levels 2 and 3 sums to 5.
                    damage += allDamageBonusByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp) * linkedItemLevel;
                }
            }
        }

        // Flooring drops fractions: a sum of 2.5 applies 2.
        int newDamageBonus = Mathf.FloorToInt(damage);
        // The stat is touched only on a real change, removing the old amount before adding the new
        // one.
        if (newDamageBonus != currentDamageBonus) {
            if (currentDamageBonus != 0) {
                NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -currentDamageBonus);
            }
            currentDamageBonus = newDamageBonus;
            if (currentDamageBonus != 0) {
                NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, currentDamageBonus);
            }
        }

    }

}

/*
 * Grants the owner one status whose value is additionValue times the number of COMPANION category
 * entries found in the inventory, recomputed on each charm refresh.
 */
using UnityEngine;

public class Miracle_Leadership : Miracle
{
	public string statusAddition = "AP/1";
    public int additionValue = 2;
    private StatusInstance statusInstance;

	public override Loc.KeywordValue[] CreateEffectKeyword()
	{
		// The "+0;-#" format shows 2 as "+2" and -3 as "-3".
		return new Loc.KeywordValue[] {
			new Loc.KeywordValue("VALUE", additionValue.ToString("+0;-#")),
		};
	}

	protected override void SetOwnerInner(UnitAvatar owner)
	{
		base.SetOwnerInner(owner);
        Owner.Inventory.OnCharmEffectRefreshedForServer += HandleCharmRefreshed;

        this.statusInstance = StatusDatabase.CreateStatusEntity(statusAddition);
        this.statusInstance.SetTarget(owner);
        // Run once immediately so the status is correct before the first refresh event.
        HandleCharmRefreshed();
	}

	protected override void DestroyInner()
	{
		base.DestroyInner();
		Owner.Inventory.OnCharmEffectRefreshedForServer -= HandleCharmRefreshed;
        this.statusInstance.RemoveStatus();
        this.statusInstance.ClearTarget();
		this.statusInstance = null;
	}

    private void HandleCharmRefreshed()
    {
        // Removed first, so if the count drops to zero the status simply stays off.
        this.statusInstance.RemoveStatus();
        int companionCount = 0;

        for (sbyte w = 0; w < this.Owner.Inventory.Width; w = (sbyte)(w + 1))
        {
            for (sbyte h = 0; h < this.Owner.Inventory.Height; h = (sbyte)(h + 1))
            {
                // Cells whose index is at or beyond CurrentInventoryStorage are not counted; the
                // break leaves only the inner loop.
                if (this.Owner.Inventory.PosToIdx(w, h) >= this.Owner.Inventory.CurrentInventoryStorage)
                {
                    break;
                }

                var itemInstance = this.Owner.Inventory.FindItem(w, h);
                if (itemInstance != null && itemInstance.Entity != null)
                {
                    // Each matching category entry counts, not each item.
                    foreach (string category in itemInstance.Entity.categories)
                    {
                        if (category == "COMPANION")
                        {
                            companionCount++;
                        }
                    }
                }
            }
        }

        // Example: 3 companions with additionValue 2 set the status to 6 and reapply it.
        if (companionCount * additionValue > 0)
        {
            statusInstance.SetValue(companionCount * additionValue);
            statusInstance.ApplyStatus(true);
            Debug.Log($"리더십 AP 증가 : {companionCount * additionValue}");
        }
	}
}

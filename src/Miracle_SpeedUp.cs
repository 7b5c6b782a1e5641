/*
 * Gives the owner three statuses: move speed, attack speed and cooldown recovery speed. They are
 * built from the public values and applied when the owner is set; DestroyInner removes them and
 * empties the list.
 */
using System.Collections.Generic;

public class Miracle_SpeedUp : Miracle
{
	public int moveSpeed = 10;
	public int attackSpeed = 11;
	public int cooldownRestoreSpeed = 12;
	private List<StatusInstance> instances = new List<StatusInstance>();

	public override Loc.KeywordValue[] CreateEffectKeyword()
	{
		return new Loc.KeywordValue[] {
			new Loc.KeywordValue("MOVE_SPEED", moveSpeed.ToString("+0;-#")),
			new Loc.KeywordValue("ATTACK_SPEED", attackSpeed.ToString("+0;-#")),
			new Loc.KeywordValue("COOLDOWN_RESTORE_SPEED", cooldownRestoreSpeed.ToString("+0;-#")),
		};
	}

	protected override void SetOwnerInner(UnitAvatar owner)
	{
		base.SetOwnerInner(owner);
		
		// Status strings are name/value pairs, e.g. a moveSpeed of 10 gives "MOVE_SPEED/10".
		this.instances.Add(StatusDatabase.CreateStatusEntity($"MOVE_SPEED/{moveSpeed}"));
		this.instances.Add(StatusDatabase.CreateStatusEntity($"ATTACK_SPEED/{attackSpeed}"));
		this.instances.Add(StatusDatabase.CreateStatusEntity($"COOLDOWN_RECOVERY_SPEED/{cooldownRestoreSpeed}"));
			
		foreach (var instance in instances)
		{
			instance.SetTarget(owner);
			instance.ApplyStatus(true);
		}
	}

	protected override void DestroyInner()
	{
		base.DestroyInner();

		foreach (var instance in instances)
		{
			instance.RemoveStatus();
			instance.ClearTarget();
		}

		// Clearing means a later SetOwnerInner starts from an empty list instead of keeping the
		// old instances.
		instances.Clear();
	}
}

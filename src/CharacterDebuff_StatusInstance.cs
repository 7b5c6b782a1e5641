/*
 * Applies a configured list of status changes as a debuff. At initialization, each entry in add
 * gets its own status instance aimed at the target. On apply, each value is scaled by Amplified
 * and CurrentStack; on removal, the statuses are taken off; on destroy, the targets are cleared
 * and the instances dropped.
 */
using System;

public class CharacterDebuff_StatusInstance : CharacterDebuff
{
	[Serializable]
	public class Status
	{
		[NonSerialized]
		public StatusInstance instance;

		public string id = "DEFENSE";

		public int value = -10;
	}

	public string id = "CUSTOM_";

	public int maxStackCount = 1;

	public Status[] add = new Status[0];

	public override bool DenySameID => true;

	public override string ID => id;

	public override int MaxStackCount => maxStackCount;

	protected override void InitializeInner(UnitAvatar caster, UnitAvatar target, float amplified, float defaultDuration, float durationBonusPercent)
	{
		base.InitializeInner(caster, target, amplified, defaultDuration, durationBonusPercent);
		foreach (Status item in add)
		{
			// Instances are made here, so apply, remove and destroy depend on initialization
			// having run first.
			item.instance = StatusDatabase.CreateStatusEntity(item.id, item.value);
			item.instance.SetTarget(target);
		}
	}

	protected override void DestroyInner()
	{
		base.DestroyInner();
		foreach (Status status in add)
		{
			status.instance.ClearTarget();
			status.instance = null;
		}
	}

	protected override void ApplyStatusInner()
	{
		base.ApplyStatusInner();
		foreach (Status item in add)
		{
			// The int cast truncates toward zero: value -10 with Amplified 1.25 and one stack
			// gives -12.5, which becomes -12.
			item.instance.SetValue((int)(item.value * Amplified * CurrentStack));
			item.instance.ApplyStatus();
		}
	}

	protected override void RemoveStatusInner()
	{
		base.RemoveStatusInner();
		foreach (Status status in add)
		{
			status.instance.RemoveStatus();
		}
	}
}

using System;

/// <summary>
/// A buff that adds statuses (e.g. MP_REGEN/10) to its target while it lasts. Each status value is
/// scaled by the buff's amplification and stack count.
/// </summary>
public class CharacterBuff_StatusInstance : CharacterBuff
{
    [Serializable]
    public class Status
    {
        [NonSerialized]
        public StatusInstance instance;

        public string id = "DEFENSE";

        public int value = 10;
    }

    public string id = "CUSTOM_";

    public int maxStackCount = 1;

    public Status[] add = new Status[0];

    public override string ID => id;

    public override int MaxStackCount => maxStackCount;

    protected override void InitializeInner(UnitAvatar target, float amplified)
    {
        base.InitializeInner(target, amplified);
        foreach (Status item in add)
        {
            // Status instances live as long as the buff; Apply and Remove assume they exist.
            item.instance = StatusDatabase.CreateStatusEntity(item.id, item.value);
            item.instance.SetTarget(target);
        }
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();
        foreach (Status status in add)
        {
            if (status.instance != null)
            {
                status.instance.ClearTarget();
                status.instance = null;
            }
        }
    }

    protected override void ApplyStatusInner()
    {
        base.ApplyStatusInner();
        foreach (Status item in add)
        {
            // Cast truncates toward zero, e.g. 10 * 1.25 * 1 gives 12.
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

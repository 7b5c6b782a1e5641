using UnityEngine;

/// <summary>
/// Mind control: while it lasts, the target fights for another faction (the player's by
/// default); its own faction comes back when the buff ends.
/// </summary>
public class CharacterBuff_TempMindControl : CharacterBuff
{
    public override string ID => "TEMPMINDCONTROL";

    [Header("Mind Control")]
    public string controlledFaction = "Player";

    private string originalFaction;

    protected override void ApplyStatusInner()
    {
        base.ApplyStatusInner();

        originalFaction = NetworkTarget.faction;
        NetworkTarget.ChangeFaction(controlledFaction);
    }

    protected override void RemoveStatusInner()
    {
        base.RemoveStatusInner();

        if (NetworkTarget && originalFaction != null)
        {
            NetworkTarget.ChangeFaction(originalFaction);
        }
        originalFaction = null;
    }
}

using UnityEngine;

/// <summary>
/// Fury: a flurry that strikes again every hitInterval for the whole action, each swing tagged
/// "FURY".
/// </summary>
public class WeaponSkillSubAction_Fury : WeaponSkillSubAction
{
    [Header("Fury")]
    public float hitInterval = 0.1f;

    private float sinceLastHit;

    protected override void OnBeginAction()
    {
        swingId = "FURY";
        sinceLastHit = 0f;
        base.OnBeginAction();
    }

    protected override void OnUpdateAction(float deltaTime)
    {
        sinceLastHit += deltaTime;
        if (sinceLastHit >= hitInterval)
        {
            sinceLastHit -= hitInterval;
            Attack();
        }
    }
}

using Mirror;
using UnityEngine;

/// <summary>
/// A floating caster that stays by its avatar and, every castIntervalTimer, casts the linked magic
/// charm's spell at the nearest enemy within searchRadius, free of mana and cooldown. With no charm
/// linked it only follows.
/// </summary>
public class AutoMagicCaster : NetworkBehaviour
{
    public Timer castIntervalTimer = new Timer(5f);
    public float searchRadius = 8f;
    public float castHeight = 0.33f;
    public Vector3 followOffset = new Vector3(0f, 1f, 0f);

    private UnitAvatar avatar;
    private Charm_Magic charm;

    /// <summary>
    /// Links the caster to its avatar and the charm whose spell it casts; a null charm stops the
    /// casting.
    /// </summary>
    public void Initialize(UnitAvatar avatar, Charm_Magic charm)
    {
        this.avatar = avatar;
        this.charm = charm;
    }

    private void Update()
    {
        if (!isServer || !avatar)
        {
            return;
        }

        transform.position = avatar.transform.position + followOffset;

        if (!charm || !charm.IsEffectEnabled || avatar.IsDead)
        {
            return;
        }

        if (castIntervalTimer.Update(Time.deltaTime))
        {
            UnitAvatar target = PlayerInputController.SearchTargetNearestPoint(avatar, avatar.transform.position, searchRadius * searchRadius);
            if (target)
            {
                charm.CreateMagic(transform.position, target.transform.position, castHeight, 0, 0, null);
            }
            else
            {
                // Without a target the caster stays ready and fires as soon as one comes in range.
                castIntervalTimer.SetTimer(castIntervalTimer.time);
            }
        }
    }
}

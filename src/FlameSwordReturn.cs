using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A dropped flame sword flying back to its owner: on the server it strikes every enemy on the
/// line from where it lay to the owner once, with the flame sword's damage raised by the bonus
/// percent, then disappears.
/// </summary>
public class FlameSwordReturn : NetworkBehaviour
{
    public string damageId = "Ability_FlameSwordReturn";
    // Share of a flame sword strike that the return deals, e.g. 0.5 for half.
    public float damageRatio = 0.5f;
    public float width = 0.75f;
    public int staggeringLevel = 1;
    public float externalForcePower = 1f;
    public float lifeTime = 0.25f;

    private UnitAvatar avatar;
    private ComboEffect_FlameSword comboEffect;
    private int damageBonus;
    private bool struck;
    private float elapsed;

    private static Collider2D[] cachedHits = new Collider2D[32];

    /// <param name="damageBonus">Percent added to the damage, e.g. 50 for +50%.</param>
    public void Initialize(UnitAvatar avatar, ComboEffect_FlameSword comboEffect, int damageBonus)
    {
        this.avatar = avatar;
        this.comboEffect = comboEffect;
        this.damageBonus = damageBonus;
        struck = false;
        elapsed = 0f;
    }

    private void Update()
    {
        if (!isServer)
        {
            return;
        }

        if (!struck)
        {
            struck = true;
            Strike();
        }

        elapsed += Time.deltaTime;
        if (elapsed >= lifeTime)
        {
            NetworkServer.Destroy(gameObject);
        }
    }

    private void Strike()
    {
        if (!avatar || !comboEffect)
        {
            return;
        }

        Vector2 from = transform.position;
        Vector2 to = avatar.transform.position;
        Vector2 line = to - from;
        if (line.magnitude <= 0f)
        {
            return;
        }

        float damage = comboEffect.GetDamage(false) * damageRatio * (1f + damageBonus / 100f);
        long hostile = avatar.GetHostileFactionLayers(EDamageFromType.None);

        var struckTargets = new List<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapBox((from + to) * 0.5f, new Vector2(line.magnitude, width), BratavexUtility.GetAngleFromVector(line), cachedHits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            if (!cachedHits[i])
            {
                continue;
            }
            var hitbox = cachedHits[i].GetComponent<Hitbox>();
            var target = hitbox ? hitbox.GetCombatBehaviour(0) : null;
            if (!target || target == avatar || struckTargets.Contains(target))
            {
                continue;
            }
            struckTargets.Add(target);

            var damageInstance = DamageInstance.GetDamage(avatar, damageId, target.transform.position, hostile, damage,
                EDamageType.Slice, EDamageFromType.None, line, staggeringLevel, externalForcePower);
            damageInstance.elementalType = comboEffect.isFrostSword ? EDamageElementalType.Ice : EDamageElementalType.Fire;
            damageInstance.damageObject = gameObject;
            target.ApplyDamage(damageInstance);
        }
    }
}

using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Casts magic for a monster: CastStart begins channeling a charm's spell at a point (or at an
/// aimed unit), CastStop releases it and the spell is cast from castPoint. The monster's charms are
/// tied to it on the server when it starts; casts cost no mana.
/// </summary>
public class SkillController_NPC : NetworkBehaviour
{
    [Header("Magic")]
    public Charm_Magic[] magicCharmsOnEachClient = new Charm_Magic[1];
    public Transform castPoint;
    public float castHeight = 0.33f;

    public event Action CastBeginEvent;
    public event Action CastEndEvent;

    private UnitAvatar unitAvatar;
    private Charm_Magic castingCharm;
    private Vector2 castTarget;
    private UnitAvatar castAimedTarget;

    private void Awake()
    {
        unitAvatar = GetComponent<UnitAvatar>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        for (int i = 0; i < magicCharmsOnEachClient.Length; i++)
        {
            var charm = magicCharmsOnEachClient[i];
            if (charm && !charm.NetworkAvatar && unitAvatar)
            {
                charm.Connect(unitAvatar, i);
            }
        }
    }

    public void CastStart(Charm_Magic charm, Vector2 attackPoint, UnitAvatar autoAimedTarget)
    {
        if (!isServer || !charm || castingCharm)
        {
            return;
        }
        if (unitAvatar && unitAvatar.IsDead)
        {
            return;
        }

        castingCharm = charm;
        castTarget = attackPoint;
        castAimedTarget = autoAimedTarget;

        CastBeginEvent?.Invoke();
    }

    public void CastStop()
    {
        if (!isServer || !castingCharm)
        {
            return;
        }

        var charm = castingCharm;
        castingCharm = null;

        try
        {
            if (!unitAvatar || !unitAvatar.IsDead)
            {
                // An aimed unit overrides the point, so the spell follows a target that moved
                // while channeling.
                Vector2 target = castAimedTarget ? (Vector2)castAimedTarget.transform.position : castTarget;
                Vector3 from = castPoint ? castPoint.position : transform.position;
                charm.CreateMagic(from, target, castHeight, 0, 0, null);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        CastEndEvent?.Invoke();
    }
}

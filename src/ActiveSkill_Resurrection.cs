/*
 * Revives a single corpse near the cast target at full health and makes it a follower of the
 * caster, then despawns the skill.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class ActiveSkill_Resurrection : ActiveSkill
{
	public GameObject mindControlFxPrefab;
	protected override void OnStartMagic()
	{
		base.OnStartMagic();

		SpriteFx.Pool.Spawn(mindControlFxPrefab, CastTargetPos, null);
		// A zero-distance cast acts as an overlap test of radius 1 on the corpse layer; only the
		// first hit in returned order is revived.
		var hitResults = Physics2D.CircleCastAll(CastTargetPos, 1f, Vector2.zero, 0, CombatManager.TopdownCorpseLayerMask);
		foreach (var hitResult in hitResults)
		{
			if(hitResult)
			{
				var unit = hitResult.transform.GetComponent<UnitAvatar>();
				unit.Revive(unit.MaxHp);
				unit.ChangeFaction(NetworkCaster.faction);
				unit.SetLeader(NetworkCaster, true);
				break;	// only 1 unit allowed
			}
		}

		Despawn();

	}	
}

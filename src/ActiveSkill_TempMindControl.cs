/*
 * Applies a temporary mind-control buff to one unit of another faction near the cast target, then
 * despawns the skill.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class ActiveSkill_TempMindControl : ActiveSkill
{
	public GameObject mindControlFxPrefab;
	public CharacterBuff_TempMindControl mindControlBuffPrefab;
	protected override void OnStartMagic()
	{
		base.OnStartMagic();

		SpriteFx.Pool.Spawn(mindControlFxPrefab, CastTargetPos, null);
		// A zero-distance cast of radius 1 on the 1F layer acts as an overlap; the first hit unit
		// of a different faction, in returned order, gets the buff.
		var hitResults = Physics2D.CircleCastAll(CastTargetPos, 1f, Vector2.zero, 0f, CombatManager.Topdown1FLayerMask);
		foreach (var hitResult in hitResults)
		{
			if(hitResult)
			{
				var unit = hitResult.transform.GetComponent<UnitAvatar>();
				if (unit != null && unit.faction != NetworkCaster.faction)
				{
					unit.ApplyBuff(mindControlBuffPrefab);
					break; // only one unit can be mind-controlled
				}
			}
		}
		
		Despawn();

	}	
}

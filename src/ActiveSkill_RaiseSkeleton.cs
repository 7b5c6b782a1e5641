/*
 * Plays the cast effect at the cast target when the cast starts and then despawns the skill
 * straight away.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class ActiveSkill_RaiseSkeleton : ActiveSkill
{
	private RaycastHit2D[] hits = new RaycastHit2D[5];

	public GameObject castFxPrefab;
	public GameObject raiseFxPrefab;
	
	public GameObject skeletonPrefab;
	public float summonedUnitLifeTime = 60f;
	public StudioEventEmitter summonSoundEvent;

	protected override void OnStartMagic()
	{
		base.OnStartMagic();

		SpriteFx.Pool.Spawn(castFxPrefab, CastTargetPos, null);

		Despawn();
	}
}

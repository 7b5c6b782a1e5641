/*
 * A bear trap that waits until a unit steps into its check box and then switches its animator from
 * IDLE to ACTIVE. Update polls the box every 0.2 seconds and sets isActive when any collider with
 * a UnitAvatar is found. AttackCheck is called from outside this class. It deals slice damage with
 * no owner to every CombatBehaviour in the box, and plays a hit sound for each hit that succeeds.
 * Nothing in this class sets isActive back to false.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.InputSystem;

public class Trap_Bear : AreaProp
{
	[Header("Spike")]
	public Animator2D_Basic animator;
	public StudioEventEmitter activeSoundEvent;

	public Vector2 trapOffset = new Vector2(0f, 0.125f);
	public Vector2 trapCheckSize = new Vector2(1f, 1f);

	public float trapActiveTime = 1f;
	public Vector2 attackAreaSize = new Vector2(0.75f, 0.75f);
	public float damage = 250f;
	public int staggeringLevel = 2;
	public int externalForcePower = 2;
	public EventReference attackSucceededSoundEvent;

	public Timer trapCheckTimer = new Timer(0.2f);
	bool isActive;

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.green;
		// Green shows the trigger box and red shows the attack area. Both are centred at the trap
		// offset.
		Gizmos.DrawWireCube(transform.position + (Vector3)trapOffset, new Vector3(trapCheckSize.x, trapCheckSize.y, 1f));

		Gizmos.color = Color.red;
		Gizmos.DrawWireCube(transform.position + (Vector3)trapOffset, new Vector3(attackAreaSize.x, attackAreaSize.y, 1f));
	}

	protected override void Start()
	{
		base.Start();

		List<FSMTransitionMetadata> meta = new List<FSMTransitionMetadata>();
		// The animator leaves IDLE once isActive becomes true. The polling in Update is the only
		// code here that sets it.
		meta.Add(new FSMTransitionMetadata("IDLE", "ACTIVE", new FSMTransitionCriteria(() => isActive)));
		animator.SetTransition(meta);
	}

	/// <summary>
	/// One buffer shared by every trap instance. This is possible because each query's results are
	/// read right away within the same call.
	/// </summary>
	static Collider2D[] hits = new Collider2D[10];
	public void Update()
	{
		if (isActive == false)
		{
			if (trapCheckTimer.Update(Time.deltaTime))
			{
				int size = BratavexPhysics2D.OverlapBox(transform.position + (Vector3)trapOffset, trapCheckSize, 0, hits, CombatManager.Topdown1FLayerMask);
				if (size > 0)
				{
					for (int i = 0; i < size; i++)
					{
						if (hits[i].gameObject.GetComponent<UnitAvatar>())
						{
							isActive = true;
							if (activeSoundEvent)
								activeSoundEvent.Play();
							// Stops at the first unit, since a single unit is enough to spring the
							// trap.
							break;
						}
					}
				}
			}
		}
	}

	public void AttackCheck()
	{
		int size = BratavexPhysics2D.OverlapBox(transform.position + (Vector3)trapOffset, trapCheckSize, 0, hits, CombatManager.Topdown1FLayerMask);
		for (int i = 0; i < size; i++)
		{
			CombatBehaviour damageable = hits[i].GetComponent<CombatBehaviour>();
			if (damageable)
			{
				Vector3 dir = (hits[i].transform.position - transform.position).normalized;
				// The damage has no source unit and uses all layers (uint.MaxValue), so it can
				// hurt any faction's units.
				var damage = DamageInstance.GetDamage(null, null, hits[i].transform.position, uint.MaxValue, this.damage, EDamageType.Slice, EDamageFromType.DirectAttack, dir, staggeringLevel, externalForcePower);
				if (damageable.ApplyDamage(damage) == EApplyDamageResult.Success)
				{
					if (attackSucceededSoundEvent.IsNull == false)
					{
						// play sound
						var sound = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
						// The FMOD Material parameter takes the victim's body material so the
						// sound can differ by surface. release lets FMOD free the instance once it
						// finishes playing.
						sound.setParameterByName("Material", (int)damageable.BodyMaterial);
						sound.set3DAttributes(RuntimeUtils.To3DAttributes(hits[i].transform.position));
						sound.start();
						sound.release();
					}
				}
			}
		}
	}
}

/*
 * A server-side active charm that, when cast off cooldown, sends a widening wedge of effect bursts
 * from the caster toward the aimed point and debuffs hostile units the bursts touch.
 * FireCastingServer checks and spends the chance flag, resets the shared target list and starts
 * the CreateAttack coroutine, and Update restores the chance once the cooldown timer completes.
 * The synced estimatedRestoreChanceTime lets clients show cooldown progress without the server's
 * timer. CooldownDecrease shifts the timer and that synced time together.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using static SpriteFx;
using UnityEngine;

public class Charm_ThunderousSteps : Charm_Active
{
	public int[]						speedByLevel				= new int[] { 10, 20, 30 };
	public Timer						coolDownTimer				= new Timer(30);

	[Header("Attack FX")]
	public int							attackStepCount				= 5;
	public int							flagTime					= 15;
	public int							effectRadius				= 3;
	public GameObject					attackFxPrefab;
	public CharacterDebuff				debuffPrefab;
	/// <summary>
	/// Server-only ready flag. True means a cast can fire; FireCastingServer clears it and Update
	/// sets it again when the cooldown timer completes.
	/// </summary>
	private bool						chance						= true;
	private readonly Collider2D[]		cachedHits					= new Collider2D[4];
	/// <summary>
	/// Units already debuffed by the current cast. It is cleared per cast, and the Contains check
	/// keeps any unit from being debuffed twice across the steps of one cast.
	/// </summary>
	private readonly List<UnitAvatar>	sharedDebuffTargets			= new();
	readonly WaitForSeconds				wfsStep						= new(0.05f);
	readonly WaitForSeconds				wfsRow						= new(0.02f);
	/// <summary>
	/// Network time at which the cooldown ends, synced so clients can derive the cooldown ratio.
	/// </summary>
	[SyncVar]
	public float						estimatedRestoreChanceTime;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string speedText;
		// Shows the current level's speed, or the first and max entries joined by an arrow when
		// all levels are requested.
		if (!showAllLevel)
			speedText = speedByLevel.SafeRandomAccess(
				LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString();
		else
			speedText = $"{speedByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp)}→{speedByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp)}";

		return new Loc.KeywordValue[]
		{
			new Loc.KeywordValue("TIME", flagTime.ToString()),
			new Loc.KeywordValue("COOLTIME", coolDownTimer.time.ToString("F1")),
			new Loc.KeywordValue("RADIUS", effectRadius.ToString()),
			new Loc.KeywordValue("SPEED", speedText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
		};
	}
	protected override void Update()
	{
		base.Update();

		if (!isServer)
			return;

		// The timer only advances while the chance is spent, so it counts from the cast.
		if (!chance && coolDownTimer.Update(Time.deltaTime))
			chance = true;
	}
	public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
	{
		changeByLevel = false;
		return coolDownTimer.time;
	}
	public override float GetCooldownRatio()
	{
		// The server reads its own timer. Clients have no running timer and instead measure the
		// time left until the synced restore time, e.g. 12 s left of a 30 s cooldown gives 0.4.
		if (isServer)
		{
			if (!chance)
				return 1f - coolDownTimer.Ratio;

			return 0;
		}
		else
			return Mathf.Clamp01((float)(estimatedRestoreChanceTime - NetworkTime.time) / coolDownTimer.time);
	}
	public override void CooldownDecrease(float ratio)
	{
		float ratioReal = ratio;
		// ratioReal is the part of the decrease the timer can still absorb before Ratio reaches 1:
		// Ratio 0.9 plus 0.3 gives 0.2, which moves the restore time 6 s earlier on a 30 s
		// cooldown.
		if (coolDownTimer.Ratio + ratio > 1f)
			ratioReal -= (coolDownTimer.Ratio + ratio) - 1f;

		coolDownTimer.Ratio += ratio;

		estimatedRestoreChanceTime -= ratioReal * coolDownTimer.time;
	}
	protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
	{
		base.FireCastingServer(aimedPosition, aimedTarget);

		if (!chance)
			return;

		sharedDebuffTargets.Clear();

		// The cooldown is spent even when there is no avatar to start the attack from.
		if (NetworkAvatar)
			StartCoroutine(CreateAttack(NetworkAvatar.transform.position, aimedPosition));
		chance = false;
		estimatedRestoreChanceTime = (float)(NetworkTime.time + coolDownTimer.time);
	}
	private IEnumerator CreateAttack(Vector3 position, Vector3 aimedPosition)
	{
		for (int i = 0; i < attackStepCount; i++)
		{
			// Step 0 spawns nothing and does not wait. Step i places a row of i+1 bursts at
			// distance i*1.2 along the aim, e.g. step 2 puts three bursts 2.4 units out at
			// sideways offsets -0.85, 0 and 0.85.
			if (i != 0)
			{
				float stepPadding = 1.2f;
				float objectPadding = 0.85f;
				Vector3 direction = (aimedPosition - position).normalized;
				if (direction == Vector3.zero)
					direction = Vector3.up;
				// Perpendicular to the aim, used to spread each row sideways. Because a zero aim
				// falls back to up, this is never zero.
				Vector3 directionRight = new Vector3(direction.y, -direction.x, 0);

				float scale = (i * stepPadding);

				int columnCount = i + 1;
				for (int j = 0; j < columnCount; j++)
				{
					float padding = (-(columnCount - 1) * objectPadding / 2f) + (j * objectPadding);
					Vector3 attackOffset = directionRight * padding + direction * scale;
					// Each burst is moved by a random offset within a 0.5-unit circle.
					Vector3 attackPos = position + attackOffset + (Vector3)UnityEngine.Random.insideUnitCircle * 0.5f;
					Pool.Spawn(attackFxPrefab, attackPos);

					// Results land in the four-slot cachedHits buffer, which is reused for every
					// burst.
					int cachedHitCount = BratavexPhysics2D.OverlapCircle(attackPos, 0.5f, cachedHits, CombatManager.Topdown1FLayerMask);
					for (int k = 0; k < cachedHitCount; k++)
					{
						Hitbox hitbox = cachedHits[k].GetComponent<Hitbox>();
						if (hitbox)
						{
							CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
							if (combatBehaviour)
							{
								UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
								if (unitAvatar && !unitAvatar.IsDead && !unitAvatar.IsInvulnerable && unitAvatar.canBeTarget.IsTrue() && !sharedDebuffTargets.Contains(unitAvatar))
								{
									// Only units whose hostile faction layers include the caster's
									// faction get the debuff.
									if (CombatManager.ContainsAttackableFaction(unitAvatar.GetHostileFactionLayers(EDamageFromType.None), NetworkAvatar.faction))
									{
										Debug.Log("ApplyDebuff: " + unitAvatar.name);

										unitAvatar.ApplyDebuff(debuffPrefab, NetworkAvatar);
										sharedDebuffTargets.Add(unitAvatar);
									}
								}
							}
						}
					}
				}

				// Waits between rows so the wedge grows outward. The position argument was
				// captured at cast time, so later rows stay anchored where the cast began.
				yield return wfsStep;
			}
		}
	}
}

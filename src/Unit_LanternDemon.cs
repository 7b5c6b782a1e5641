/*
 * Heals nearby friendly creatures at a fixed interval and drives the visuals of its heal area.
 * Each frame while alive, it runs a heal pass when healIntervalTimer fires, fades the area sprite
 * back up to its authored alpha and scatters ambient particles. HP changes only on the server,
 * while heal effects spawn on every peer. healFxTimer is shared across the pass so that effects
 * appear at most once per timer cycle. After death, the area sprite only fades out.
 */
using Mirror;
using UnityEngine;

public class Unit_LanternDemon : UnitAvatar
{
	[Header("Lantern Demon")]
	public float healPercent = 1f;

	public Timer healIntervalTimer = new Timer(0.25f);

	public Timer healFxTimer = new Timer(1.25f);

	public GameObject healFxPrefab;

	private RaycastHit2D[] cachedSearchHits = new RaycastHit2D[15];

	[Header("Heal Area")]
	public float healAreaRange = 6f;

	public float healAreaYScale = 0.85f;

	public SpriteRenderer healAreaSpriteRenderer;

	private float healAreaAlpha;

	public Timer healAreaParticleTimer = new Timer(0.8f);

	public GameObject healAreaParticlePrefab;

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		Gizmos.color = Color.red;
		Matrix4x4 matrix = Gizmos.matrix;
		// Squash the gizmo space on Y so the wire sphere draws as the same ellipse the particles
		// use. The old matrix is restored afterwards so later gizmos are not distorted.
		Gizmos.matrix = Matrix4x4.TRS(base.transform.position, base.transform.rotation, new Vector3(1f, healAreaYScale, 1f));
		Gizmos.DrawWireSphere(Vector3.zero, healAreaRange);
		Gizmos.matrix = matrix;
	}

	protected override void Awake()
	{
		base.Awake();
		// The alpha set on the sprite in the scene becomes the ceiling the area fades back up to
		// while alive.
		healAreaAlpha = healAreaSpriteRenderer.color.a;
	}

	protected override void Update()
	{
		base.Update();
		if (IsDead)
		{
			Color color = healAreaSpriteRenderer.color;
			if (color.a > 0f)
			{
				// Fades at one alpha unit per second; a 0.5 alpha is gone in half a second.
				color.a -= Time.deltaTime;
				if (color.a < 0f)
				{
					color.a = 0f;
				}
				healAreaSpriteRenderer.color = color;
			}
			return;
		}
		if (!IsDead)
		{
			healFxTimer.AddTimer(Time.deltaTime);
			if (healIntervalTimer.Update(Time.deltaTime))
			{
				bool healedAny = false;
				foreach (UnitAvatar creature in CombatManager.Instance.AllCreatures)
				{
					// The range test is a plain circle on squared distance (range 6 gives 36) and
					// ignores healAreaYScale. Other Lantern Demons are never healed by this one.
					if (!creature || creature == this || creature.IsDead || creature is Unit_LanternDemon || RuntimeFactionManager.Instance.GetRelationBehaviour(creature.faction, faction, creature.attackableTargetSelector) != ERelationBehaviour.Friendly || (creature.transform.position - base.transform.position).sqrMagnitude > healAreaRange * healAreaRange)
					{
						continue;
					}
					if (isServer)
					{
						healedAny = true;
						creature.HealPercent(healPercent);
					}
					if (healFxTimer.Check() && (bool)healFxPrefab)
					{
						SpriteFx.Pool.Spawn(healFxPrefab, creature.transform.position + new Vector3(0f, -0.001f), null).SetParent(creature.transform);
					}
				}
				// The effect timer restarts only after the server actually healed someone, so
				// every target in the same pass got its effect before the reset.
				if (healedAny && healFxTimer.Check())
				{
					healFxTimer.Ratio = 0f;
				}
			}
			Color areaColor = healAreaSpriteRenderer.color;
			if (areaColor.a < healAreaAlpha)
			{
				areaColor.a += Time.deltaTime;
				if (areaColor.a > healAreaAlpha)
				{
					areaColor.a = healAreaAlpha;
				}
				healAreaSpriteRenderer.color = areaColor;
			}
			if ((bool)healAreaParticlePrefab && healAreaParticleTimer.Update(Time.deltaTime))
			{
				int particleCount = Random.Range(1, 3);
				for (int i = 0; i < particleCount; i++)
				{
					// Particles land within range minus 2 (4 units by default), and Y is squashed
					// to 3.4 to match the ellipse.
					Vector2 particleOffset = Random.insideUnitCircle * (healAreaRange - 2f);
					particleOffset.y *= healAreaYScale;
					Vector3 position = base.transform.position + (Vector3)particleOffset;
					SpriteFx.Pool.Spawn(healAreaParticlePrefab, position, null);
				}
				// A random restart point keeps the particle bursts from falling on a fixed rhythm.
				healAreaParticleTimer.Ratio = Random.Range(0f, 0.7f);
			}
		}
	}
}

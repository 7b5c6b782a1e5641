/*
 * A passive charm that adds a level-based percentage of damage to the owner's attacks on targets
 * within range, with the range doubled while the WIDE arrangement bonus is active. HandleAttack is
 * hooked to the avatar's before-operation attack event while the effect is enabled. On clients,
 * LateUpdate keeps a marker at the range distance along the player's aim.
 */
using Mirror;
using UnityEngine;

public class Charm_TooCloseDamage : Charm_Basic
{
	public float						range						= 1f;
	public float[]						additionalDamagePercentByLevel = new float[] { 10, 25 };

	public Transform					rangeUIPrefab;
	public Transform					rangeUIInstance;
	public PlayerAvatar					playerAvatar;
	/// <summary>
	/// Throttles the PlayerAvatar lookup to one attempt per timer period while the effect is
	/// enabled.
	/// </summary>
	private Timer						updatePlayerAvatarTimer		= new Timer(1);
	/// <summary>
	/// Synced so clients draw the marker at the doubled range too.
	/// </summary>
	[SyncVar]
	public bool							enabledWide;

	private void OnEnable()
	{
		// Any leftover marker is removed first, so re-enabling does not stack markers.
		if (rangeUIInstance)
		{
			Destroy(rangeUIInstance.gameObject);
			rangeUIInstance = null;
		}

		rangeUIInstance = Instantiate(rangeUIPrefab, transform.position, Quaternion.identity, transform);
	}
	private void OnDisable()
	{
		if (rangeUIInstance)
		{
			Destroy(rangeUIInstance.gameObject);
			rangeUIInstance = null;
		}
		playerAvatar = null;
	}
	private void LateUpdate()
	{
		if (IsEffectEnabled)
		{
			if (updatePlayerAvatarTimer.Update(Time.deltaTime))
			{
				if (NetworkAvatar && !playerAvatar)
					playerAvatar = NetworkAvatar.GetComponent<PlayerAvatar>();
			}
		}

		// The marker moves only on clients and only once a PlayerAvatar is cached. While the
		// effect is off, it is parked at -1000 on each axis instead of being hidden.
		if (isClient && rangeUIInstance && playerAvatar)
		{
			if (IsEffectEnabled)
			{
				Vector3 direction = playerAvatar.NetworkaimObject.transform.position - playerAvatar.transform.position;
				float rangeF = range;
				if (enabledWide)
					rangeF *= 2f;

				rangeUIInstance.position = playerAvatar.transform.position + direction.normalized * rangeF;
			}
			else
				rangeUIInstance.position = new Vector3(-1000, -1000, -1000);
		}
	}
	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string additionalDamageText;
		// The sign format shows +10 for positive values and a minus for negative ones. The
		// all-levels form reads like +10%→25%.
		if (!showAllLevel)
			additionalDamageText = additionalDamagePercentByLevel.SafeRandomAccess(
				LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString("+0.#;-#.#") + "%";
		else
			additionalDamageText = $"{additionalDamagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0.#;-#.#")}%"
			+ $"→{additionalDamagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString("#.#")}%";

		return new Loc.KeywordValue[]
		{
			new Loc.KeywordValue("RANGE", range.ToString()),
			new Loc.KeywordValue("DAMAGE", additionalDamageText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
		};
	}
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation += HandleAttack;
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation -= HandleAttack;
	}
	void HandleAttack(UnitAvatar target, DamageInstance damage)
	{
		if (NetworkAvatar.IsDead)
			return;

		Vector3 direction = target.transform.position - NetworkAvatar.transform.position;

		float rangeF = range;
		if (enabledWide)
			rangeF *= 2f;

		// Within range, damage grows by the level's percent, e.g. 50 damage at 25% becomes 62.5.
		// With WIDE, a range of 1 becomes 2.
		if (direction.magnitude <= rangeF)
		{
			float gain = damage.damage * additionalDamagePercentByLevel.SafeRandomAccess(
				CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp) / 100f;
			damage.damage += gain;
		}
	}
	protected override void OnApplyArrangementBonus(string activeBonusID)
	{
		base.OnApplyArrangementBonus(activeBonusID);

		// Only the WIDE ID changes this charm; other IDs are handled by the base class alone.
		if (activeBonusID == "WIDE")
			enabledWide = true;
	}
	protected override void OnRemoveArrangementBonus(string activeBonusID)
	{
		base.OnRemoveArrangementBonus(activeBonusID);

		if (activeBonusID == "WIDE")
			enabledWide = false;
	}
}

/*
 * Active charm that restores a percentage of MP on cast, then waits out a cooldown before it can
 * fire again. The server owns the cooldown: chance is cleared on use and set again when
 * coolDownTimer finishes, with time running faster as MP regen rises. Clients can't see the timer,
 * so they rebuild progress from the synced use time against NetworkTime. CooldownDecrease advances
 * the timer and shifts that time back to match.
 */
using UnityEngine;

#region
using FMODUnity;
using static Loc;
using Mirror;
#endregion

public class Charm_MpHeal : Charm_Active
{
	public Timer coolDownTimer = new Timer(30.0f);

	public int[] mpHealAmountByLevel = new int[] { 50, 100 };
	public GameObject healFxPrefab;
	public EventReference healSoundEvent;

	[SyncVar]
	public float estimatedRestoreChanceTime;

	[SyncVar]
	public bool chance = true;

	public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset,
		bool showAllLevel, bool ignoreAvatarStatus) {
		string text;
		if (!showAllLevel) {
			text = mpHealAmountByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString();
		} else {
			text = mpHealAmountByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
			       mpHealAmountByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
		}

		return new KeywordValue[] { new("PERCENT", text, GetPositiveColor(virtualLevelOffset)) };
	}

	protected override void Update() {
		base.Update();

		if (!isServer) {
			return;
		}

		if (!chance) {
			int mpRegen = 0;
			if (NetworkAvatar != null) {
				mpRegen = NetworkAvatar.GetCustomStat(ECustomStat.MPRegen);
			}

			// Bonus grows linearly with MP regen: with a constant of 5 and regen 10, the bonus is
			// 50.
			int mpBonusRatio = KeywordDatabase.GetConstValue("mpHealCooldownBonusBy1Mp") * mpRegen;
			// 마이너스가 될 일은 없음
			mpBonusRatio = Mathf.Max(0, mpBonusRatio);

			// Scales elapsed time: a bonus of 50 gives 1.5x, so a 30 s cooldown ends after 20 s
			// real time.
			float delta = Time.deltaTime * ((100f + mpBonusRatio) / 100f);
			if (coolDownTimer.Update(delta)) {
				chance = true;
			}
		}
	}

	public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset) {
		changeByLevel = false;
		return coolDownTimer.time;
	}

	public override float GetCooldownRatio() {
		if (isServer) {
			if (!chance) {
				return 1f - coolDownTimer.Ratio;
			} else {
				return 0;
			}
		} else {
			if (chance) {
				return 0;
			} else {
				int mpRegen = 0;
				if (NetworkAvatar != null) {
					mpRegen = NetworkAvatar.GetCustomStat(ECustomStat.MPRegen);
				}

				int mpBonusRatio = KeywordDatabase.GetConstValue("mpHealCooldownBonusBy1Mp") * mpRegen;
				// 마이너스가 될 일은 없음
				mpBonusRatio = Mathf.Max(0, mpBonusRatio);
				// Client mirror of the server speed-up: the same 30 s with bonus 50 gives an
				// effective 20 s to divide elapsed time by.
				float time = (coolDownTimer.time * 100f) / (100f + mpBonusRatio);

				float passed = (float)NetworkTime.time - estimatedRestoreChanceTime;
				return 1f - Mathf.Clamp01(passed / time);
			}
		}
	}

	public override void CooldownDecrease(float ratio) {
		float excess = ratio;
		if (coolDownTimer.Ratio + ratio > 1) {
			// Excess is the part of ratio that still fits before the timer is full: Ratio 0.8 plus
			// 0.3 leaves an excess of 0.2.
			excess -= (coolDownTimer.Ratio + ratio) - 1;
		}

		coolDownTimer.Ratio = coolDownTimer.Ratio + ratio;
		// Moves the client's reference time back by the advanced fraction: 0.2 * 30 s = 6 s
		// earlier.
		estimatedRestoreChanceTime -= excess * coolDownTimer.time;
	}

	protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget) {
		base.FireCastingServer(aimedPosition, aimedTarget);
		HealMP();
	}

	private void HealMP() {
		if (chance == false) {
			return;
		}

		if (NetworkAvatar == null) {
			return;
		}

		// Cleared before healing so a second cast during the cooldown returns at the check above.
		chance = false;
		estimatedRestoreChanceTime = (float)NetworkTime.time;
		NetworkAvatar.HealMpPercent(
			mpHealAmountByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp));

		RpcHealMPFx();
	}

	[ClientRpc]
	public void RpcHealMPFx() {
		if (NetworkAvatar == null) {
			return;
		}

		if (!healSoundEvent.IsNull) {
			RuntimeManager.PlayOneShot(healSoundEvent, NetworkAvatar.transform.position);
		}

		if (healFxPrefab) {
			SpriteFx.Pool.Spawn(healFxPrefab, NetworkAvatar.transform.position + (Vector3.down * 0.0001f), null);
		}
	}
}

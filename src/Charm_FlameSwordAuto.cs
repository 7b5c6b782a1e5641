/*
 * Regenerates flame swords. On each update, while the owner lives and its FLAMESWORD combo effect
 * is enabled but not full, it gathers time and adds one sword each time the level interval passes.
 * On clients, LateUpdate also makes this object trail the owner.
 */
using UnityEngine;

public class Charm_FlameSwordAuto : Charm_StatusInstance
{
	/// <summary>
	/// Pauses rather than resets while the combo is full or disabled, so the time gathered so far
	/// carries over.
	/// </summary>
	private float restoreTimer;

	/// <summary>
	/// Seconds per sword: level index 2 gives one sword every 5 s.
	/// </summary>
	public float[] restoreFlameSwordTimeByLevel = new float[5] { 7f, 6f, 5f, 4f, 3f };

	private void LateUpdate()
	{
		if (base.isClient)
		{
			if ((bool)NetworkAvatar)
			{
				Vector3 followPoint = NetworkAvatar.transform.position + new Vector3(0f, 0.125f);
				Vector3 toFollowPoint = followPoint - base.transform.position;
				// Beyond 10 units (squared distance 100) the object snaps to the follow point;
				// closer than that, it moves 20 * deltaTime of the gap each frame.
				if (toFollowPoint.sqrMagnitude > 100f)
				{
					base.transform.position = followPoint;
				}
				else
				{
					base.transform.position += toFollowPoint * 20f * Time.deltaTime;
				}
			}
			else
			{
				// With no owner, the object is parked far off to the side.
				base.transform.position = new Vector3(-3000f, 0f);
			}
		}
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if ((bool)NetworkAvatar && !NetworkAvatar.IsDead && (bool)NetworkAvatar.Inventory)
		{
			ComboEffectBase comboEffectBase = NetworkAvatar.Inventory.FindComboEffect("FLAMESWORD");
			if ((bool)comboEffectBase && comboEffectBase is ComboEffect_FlameSword comboEffect_FlameSword && comboEffect_FlameSword.isFlameSwordEnabled && !comboEffect_FlameSword.IsMax())
			{
				restoreTimer += Time.deltaTime;
				if (restoreTimer >= restoreFlameSwordTimeByLevel.SafeRandomAccess(CurrentLevelToIdx()))
				{
					restoreTimer = 0f;
					comboEffect_FlameSword.AddSword(1);
				}
			}
		}
	}

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value = (showAllLevel ? (restoreFlameSwordTimeByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + restoreFlameSwordTimeByLevel.SafeRandomAccess(maxLevel).ToString("#.#")) : restoreFlameSwordTimeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#"));
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("TIME", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}

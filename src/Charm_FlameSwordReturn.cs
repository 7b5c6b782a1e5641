/*
 * While enabled, adds one to the owner's FLAMESWORDRETURN stat and takes it away on disable; both
 * steps are skipped when there is no owner avatar.
 */
using UnityEngine;

public class Charm_FlameSwordReturn : Charm_StatusInstance
{
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if ((bool)NetworkAvatar)
		{
			NetworkAvatar.AddCustomStatUnsafe("FLAMESWORDRETURN", 1);
		}
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)NetworkAvatar)
		{
			NetworkAvatar.AddCustomStatUnsafe("FLAMESWORDRETURN", -1);
		}
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}

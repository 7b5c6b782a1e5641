/*
 * Adds one to the avatar's PLANETIGNITEDAMAGE stat while enabled and takes that one away again
 * when disabled.
 */
using UnityEngine;

public class Charm_FlamePlanet : Charm_Basic
{
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.AddCustomStatUnsafe("PLANETIGNITEDAMAGE", 1);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.AddCustomStatUnsafe("PLANETIGNITEDAMAGE", -1);
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}

/*
 * Grants the avatar a MovingCastSpeed stat while the effect is enabled, sized by level. The
 * SkillController is cached on connect and cleared on disconnect. Enable and disable add and
 * subtract the same level's value only when that controller exists. A level change subtracts the
 * old level's value and adds the new one, so the stat tracks the current level without a full
 * disable and enable.
 */
using UnityEngine;

#region
using static Loc;
using Mirror;
#endregion

public class Charm_MovingCast : Charm_Basic
{
    public int[] speedByLevel = new int[]{33, 66, 100};
    private SkillController skillController;

    public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus) {
	    string text;
	    if (!showAllLevel) {
		    // The table value is multiplied by 100 for display, so index 0 (33) renders as
		    // "+3300".
		    text = (speedByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp) * 100)
			    .ToString("+0.#;-#.#");
	    } else {
		    text = (speedByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp) * 100)
			    .ToString("+0.#;-#.#") + "→" + (speedByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp) * 100);
	    }

	    return new KeywordValue[] {
		    new("SPEED", text, GetPositiveColor(virtualLevelOffset)),
	    };
    }

	protected override void OnConnected(int instanceID) {
        base.OnConnected(instanceID);

        // Cached once per connection; a null result skips the stat changes in enable and disable.
        skillController = NetworkAvatar.GetComponent<SkillController>();
    }

    protected override void OnDisconnected() {
        base.OnDisconnected();

        skillController = null;
    }

    protected override void OnEnabledEffect() {
        base.OnEnabledEffect();

        if (skillController) {
            int idx = CurrentLevelToIdx();
            NetworkAvatar.AddCustomStat(ECustomStat.MovingCastSpeed, speedByLevel.SafeRandomAccess(idx));
        }
    }

    protected override void OnDisabledEffect() {
        base.OnDisabledEffect();

        if (skillController) {
            int idx = CurrentLevelToIdx();
            NetworkAvatar.AddCustomStat(ECustomStat.MovingCastSpeed, -speedByLevel.SafeRandomAccess(idx));
        }
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        // Swap old for new: moving from index 0 to 1 applies -33 then +66, a net of +33.
        int idxOld = LevelToIdx(oldLevel);
        NetworkAvatar.AddCustomStat(ECustomStat.MovingCastSpeed, -speedByLevel.SafeRandomAccess(idxOld));

        int idxNew = LevelToIdx(newLevel);
        NetworkAvatar.AddCustomStat(ECustomStat.MovingCastSpeed, speedByLevel.SafeRandomAccess(idxNew));
    }

}

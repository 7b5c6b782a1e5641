/*
 * Exposes per-level minimum-lightning values as the CLOUD tooltip keyword; the shown update only
 * defers to the base class and returns early while the avatar is dead.
 */
using UnityEngine;

#region
using static Loc;
using Mirror;
#endregion

public class Charm_MinimumLightning : Charm_Basic
{
    public int[] minLightningByLevel = new int[]{1, 2, 3, 4, 5};
    public Timer restoreTimer = new Timer(0.2f);

    public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus) {
		string text;
		if (!showAllLevel) {
			text = minLightningByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString();
		} else {
			// Range text shows index 0 and the clamped entry at maxLevel, e.g. "1→5" with the
			// default array.
			text = minLightningByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
			       minLightningByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
		}

		return new KeywordValue[] {
			new("CLOUD", text, GetPositiveColor(virtualLevelOffset)),
		};
    }

	protected override void OnUpdate() {
        base.OnUpdate();

        if (NetworkAvatar.IsDead) {
            return;
        }
    }

}

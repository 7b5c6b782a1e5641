/*
 * Grants the owner extra max HP and max MP while the charm's effect is enabled, and shows a carrot
 * heart on the owning client's HP bar. Enabling adds the current level's amounts and disabling
 * subtracts the same amounts, so any level change in between must go through OnUpdatedLevel to
 * keep the two balanced. The tables are indexed directly, so each level index must fall within
 * their four entries.
 */
using Mirror;
using UnityEngine;

public class Charm_CarrotCharm : Charm_Basic
{
    public int[] addHpByLevel = new int[4]
    {
        5,
        10,
        15,
        20
    };

    public int[] addMpByLevel = new int[4]
    {
        5,
        10,
        15,
        20
    };

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.AddMaxHp(addHpByLevel[CurrentLevelToIdx()], keepHpRatio: true);
        NetworkAvatar.AddMaxMp(addMpByLevel[CurrentLevelToIdx()]);
        // TargetRpc: Mirror runs the body only on the client behind the owner's connection, which
        // turns the heart on there.
        TargetSetCarrotUI(NetworkAvatar.connectionToClient, value: true);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.AddMaxHp(-addHpByLevel[CurrentLevelToIdx()], keepHpRatio: true);
        NetworkAvatar.AddMaxMp(-addMpByLevel[CurrentLevelToIdx()]);
        TargetSetCarrotUI(NetworkAvatar.connectionToClient, value: false);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        // The old bonus is removed before the new one is added; e.g. going from level index 0 to 1
        // subtracts 5 and then adds 10, a net +5 HP and +5 MP.
        NetworkAvatar.AddMaxHp(-addHpByLevel[LevelToIdx(oldLevel)], keepHpRatio: true);
        NetworkAvatar.AddMaxMp(-addMpByLevel[LevelToIdx(oldLevel)]);
        NetworkAvatar.AddMaxHp(addHpByLevel[LevelToIdx(newLevel)], keepHpRatio: true);
        NetworkAvatar.AddMaxMp(addMpByLevel[LevelToIdx(newLevel)]);
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value;
        if (!showAllLevel)
        {
            value = addHpByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            value = addHpByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + addHpByLevel.SafeRandomAccess(maxLevel);
        }

        string value2;
        if (!showAllLevel)
        {
            value2 = addMpByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            value2 = addMpByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + addMpByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("HP", value, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("MP", value2, GetPositiveColor(virtualLevelOffset))
        };
    }
	
    [TargetRpc]
    public void TargetSetCarrotUI(NetworkConnectionToClient conn, bool value)
    {
        UIManager.Instance.GetElement<UI_HPBar>().SetCarrotHeart(value);
    }
}

using UnityEngine;

/// <summary>
/// A hard mode shard: a rule players raise from level 0 to shardMaxLevel (saved as
/// "HardModeShard_&lt;shardKey&gt;_Level"). Each level adds stepIncreasePerLevel[level - 1] hard mode
/// points, and while active the shard puts valueByLevel[level - 1] into the dungeon's hard mode
/// environment under its replacedString, which the description shows in place of
/// "{&lt;replacedString&gt;}".
/// </summary>
[CreateAssetMenu(fileName = "HardModeShardEntity", menuName = "HardMode/Shard")]
public class HardModeShardEntity : ScriptableObject
{
    /// <summary>
    /// The hard mode environment keys shards set.
    /// </summary>
    public enum EReplacedString
    {
        FEROCIOUSCLAWS,
        TENACIOUSBODY,
        AGILECLAWS,
        PROTECTIONPOINT,
        PLATEARMOR,
        ENHANCEDSUPERARMOR,
        PROLIFERATE,
        HOSTILITY,
        ALLBOSS,
        BOSSPATTERN,
        BLOODFESTIVAL,
        DIZZINESS,
        SLYSTEPS,
        TRAPDAMAGE,
        HARDMERCHANT,
        MIBO,
        OVERLAPITEMCOMBO,
        REDUCELVUPHEAL,
        WEAKBOSSTABLET,
        DECLINE,
        MINDBURDEN,
        QTEMPLE
    }

    public string shardKey = "";
    // Inactive shards are left out of the game.
    public bool isActive = true;
    public LocalizedString aName = new LocalizedString();
    public LocalizedString description = new LocalizedString();
    public Color labelColor = Color.white;
    public bool isGlitchedText;
    public EHardModeShardType shardType = EHardModeShardType.Demon;
    // Shown once this destiny switch is on; empty means always.
    public string unlockDestinySwitch = "";

    [Header("Levels")]
    public int shardMaxLevel = 1;
    public int[] stepIncreasePerLevel = new int[] { 1 };
    public EReplacedString replacedString;
    public int[] valueByLevel = new int[] { 1 };

    public bool IsUnlocked()
    {
        return string.IsNullOrWhiteSpace(unlockDestinySwitch) || SwitchManager.GetDestinySwitch(unlockDestinySwitch, false);
    }

    /// <summary>
    /// The environment value at this level (0 at level 0).
    /// </summary>
    public int GetValue(int level)
    {
        if (level <= 0)
        {
            return 0;
        }
        return valueByLevel.SafeRandomAccess(level - 1);
    }

    /// <summary>
    /// The description with the value of this level (of level 1 at level 0, as a preview).
    /// </summary>
    public string GetConvertedDescription(int level)
    {
        int shownLevel = Mathf.Clamp(level, 1, Mathf.Max(1, shardMaxLevel));
        return Loc.Convert(description.ToString(), replacedString.ToString(), GetValue(shownLevel).ToString(), true);
    }
}

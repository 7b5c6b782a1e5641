using UnityEngine;

/// <summary>
/// A magic that a magic charm casts: its skill prefab, cost and cooldown, casting effects and the
/// optional dash the caster makes with it.
/// </summary>
[CreateAssetMenu(fileName = "ActiveSkillEntity", menuName = "Bratavex/ActiveSkillEntity")]
public class ActiveSkillEntity : ScriptableObject
{
    public LocalizedString aName = new LocalizedString();
    public string Name => aName.ToString();
    public Sprite icon;
    public Color magicLabelColor = Color.white;
    // The first class is the magic's major class.
    public EMagicClass[] magicClasses = new EMagicClass[0];
    // Tags separated by '/', e.g. "Bolt/Projectile".
    public string tags = "";

    [Header("Skill")]
    public GameObject magicPrefab;
    public float cooldownTime = 1f;
    public int ammo = 1;
    public int[] mpCostsByLevel = new int[0];

    [Header("Casting")]
    public ECastingType castingType = ECastingType.SingleShot;
    public bool requireCastingAnimation = true;
    // An FX name that replaces the class's casting circle; empty keeps it.
    public string castingCircleOverride = "";
    public GameObject[] chagingFxByTier = new GameObject[0];

    [Header("Dash")]
    // No dash at 0.
    public float magicDashSpeed;
    public float magicDashAngle;
    public float magicDashTime = 0.2f;
    public EAttackDashDirectionType magicDashDirectionType = EAttackDashDirectionType.AimedDirection;
    public EAttackDashCurveType magicDashCurveType = EAttackDashCurveType.Deceleration;

    public EMagicClass GetMajorClass()
    {
        return magicClasses.Length > 0 ? magicClasses[0] : EMagicClass.Unknown;
    }
}

/*
 * Asset for one weapon: id, icons, prefabs and a localized name for tooltips, plus its enhancement
 * links, forward through standardEnhancements or backward through enhanceFromId.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New WeaponData", menuName = "Weapon/Weapon")]
public class WeaponEntity : ScriptableObject, ITooltip
{
    public int id;
    public EActiveState activeState;
    public Sprite icon;
    public Sprite bigIcon;
    public GameObject mainWeaponPrefab;
    public GameObject subWeaponPrefab;
    [Header("Default Weapon")]
    public bool isDefaultWeapon;

    public string Name => aName.ToString();
    public string Context => "";

    public enum EActiveState
    {
        Active,
        Deprecated,
        SystemOnly
    }

    public bool enabled = true;
    public LocalizedString aName = new LocalizedString("Weapon_0000_Name");

    [Header("표준 강화")]
    public System.Collections.Generic.List<EnhancementMetadata> standardEnhancements = new System.Collections.Generic.List<EnhancementMetadata>();

    /// <summary>
    /// -1 means none; any other id makes WeaponDatabase list this weapon as an enhancement of that
    /// id.
    /// </summary>
    [Header("추가 비의존성 강화 (기존 무기 아이디 입력 시 해당 무기의 강화 버전으로 이 무기가 선택됨)")]
    public int enhanceFromId = -1;
}

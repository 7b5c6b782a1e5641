using UnityEngine;

/// <summary>
/// A prop floors place by id: its prefab and what kind of prop it is. Floor generators collect the
/// plain breakables and Qliphoth eyes they place, and swap some breakables for the reward kinds
/// (HP, gold, MP) PropDatabase draws.
/// </summary>
[CreateAssetMenu(fileName = "PropEntity", menuName = "Bratavex/PropEntity")]
public class PropEntity : ScriptableObject
{
    public enum PropType
    {
        Normal,
        Breakable,
        HPBreakable,
        GoldBreakable,
        MPBreakable,
        C5CrackBreakable,
        C4QliphothEye,
        HiddenPortal
    }

    public string id = "";
    public PropType type = PropType.Normal;
    public GameObject propPrefab;
}

/// <summary>
/// Tooltip data of one owned farm ability: which ability, the tier reached and the experience
/// towards the next tier. Name and context come from the ability's prefab.
/// </summary>
public class AbilityTooltip : ITooltip
{
    public int id;
    public int tier;
    public int currentExp;
    public int maxExp;

    public AbilityTooltip(int id, int tier, int currentExp, int maxExp)
    {
        this.id = id;
        this.tier = tier;
        this.currentExp = currentExp;
        this.maxExp = maxExp;
    }

    public string Name
    {
        get
        {
            FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(id);
            return prefab ? prefab.Name : "";
        }
    }

    public string Context
    {
        get
        {
            FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(id);
            return prefab ? prefab.GetEffect(tier) : "";
        }
    }
}

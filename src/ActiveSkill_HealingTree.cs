/*
 * Healing-tree skill whose tooltip text fills TIME from durationTime and HEAL from healAmount.
 * Starting the magic runs only the base start.
 */
using UnityEngine;
public class ActiveSkill_HealingTree : ActiveSkill
{
    public GameObject healingTreePrefab;
    public int healAmount = 50;
    public float durationTime = 8;
    public override string ToString()
    {
        return Loc.Convert(base.ToString(),
            new Loc.KeywordValue("TIME", durationTime.ToString()),
            new Loc.KeywordValue("HEAL", healAmount.ToString())
            );
    }
    protected override void OnStartMagic()
    {
        base.OnStartMagic();
    }
}

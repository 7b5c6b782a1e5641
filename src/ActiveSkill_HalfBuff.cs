/*
 * Buff skill whose tooltip text fills TIME from buffDuration and DEFENSE from buffPrefab's string.
 * Starting the magic runs only the base start.
 */
using UnityEngine;
public class ActiveSkill_HalfBuff : ActiveSkill
{
    public CharacterBuff buffPrefab;
    public float buffDuration = 10f;
    public override string ToString()
    {
        return Loc.Convert(base.ToString(),
            new Loc.KeywordValue("TIME", buffDuration.ToString()),
            new Loc.KeywordValue("DEFENSE", buffPrefab.ToString()));
    }
    protected override void OnStartMagic()
    {
        base.OnStartMagic();
    }
}

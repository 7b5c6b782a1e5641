/*
 * On start, passes its elemental type to QuestObject_MagicHammer.onMagic, then despawns at once.
 */
using UnityEngine;
public class ActiveSkill_HammerTrigger : ActiveSkill {
public EDamageElementalType type;
protected override void OnStartMagic()
{
    base.OnStartMagic();
    QuestObject_MagicHammer.onMagic?.Invoke(type);
    Despawn();
}
}

using System;
using UnityEngine;

/// <summary>
/// Quest object that reacts to hammer-trigger magic: ActiveSkill_HammerTrigger raises
/// <see cref="onMagic"/> with its element, and the quest's listeners decide what that element does.
/// </summary>
public class QuestObject_MagicHammer : MonoBehaviour
{
    public static Action<EDamageElementalType> onMagic;
}

/// <summary>
/// The frost touch buff: a status buff gained each time the owner frostbites a target, whose
/// stack cap follows the level of the charm that grants it (Charm_FrozenMemory).
/// </summary>
public class CharacterBuff_StatusInstance_FrostTouch : CharacterBuff_StatusInstance
{
    /// <summary>
    /// Sets the stack cap. Stacks above a lowered cap are dropped at once, and the statuses are
    /// reapplied for the new count.
    /// </summary>
    public void SetMaxStack(int maxStack)
    {
        maxStackCount = maxStack < 1 ? 1 : maxStack;

        if (CurrentStack > maxStackCount)
        {
            RemoveStatus();
            CurrentStack = maxStackCount;
            ApplyStatus();

            if (NetworkTarget)
            {
                NetworkTarget.SetEffectHUDValue(GetBuffHUDID(), CurrentStack.ToString());
            }
        }
    }
}

using UnityEngine;

/// <summary>
/// A collider that can be hit. Attacks find it with overlap queries and ask it which
/// CombatBehaviour takes the damage: the one set here, or else the nearest one up the hierarchy.
/// </summary>
public class Hitbox : MonoBehaviour
{
    [Header("Owners")]
    [Tooltip("Behaviours damaged through this hitbox; left empty, the nearest one in the parents is used.")]
    public CombatBehaviour[] combatBehaviours = new CombatBehaviour[0];

    private CombatBehaviour cachedParentBehaviour;

    public CombatBehaviour GetCombatBehaviour(int index = 0)
    {
        if (combatBehaviours != null && index >= 0 && index < combatBehaviours.Length && combatBehaviours[index])
        {
            return combatBehaviours[index];
        }

        if (index != 0)
        {
            return null;
        }

        if (!cachedParentBehaviour)
        {
            cachedParentBehaviour = GetComponentInParent<CombatBehaviour>();
        }

        return cachedParentBehaviour;
    }
}

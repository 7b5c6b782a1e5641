/*
 * Chases the found enemy every frame, following path nodes when a path exists and switching to the
 * next node within 0.5 units. Without a path it walks straight at the target, and it has no attack
 * logic here.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

public class UnitAI_Slime : UnitAI_NewBasic
{
    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        Vector2 dir;
        if (IsPathAvailable == true)
        {
            dir = (Vector2)CurrentPathNode - (Vector2)transform.position;

            if (dir.magnitude < 0.5f)
            {
                MoveNextPathNode();
            }
            else
            {
                Avatar.Move(dir);
            }
        }
        else
        {
            Vector2 toTarget = CurrentTarget.transform.position - transform.position;
            Avatar.Move(toTarget);
        }
    }
}

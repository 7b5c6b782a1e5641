using UnityEngine;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using Cysharp.Threading.Tasks.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Core.Enums;
using DG.Tweening.Plugins;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;

/// <summary>
/// Chases the target along the path, or straight at it when there is no path.
/// </summary>
public class UnitAI_Slime : UnitAI_NewBasic
{
    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        Vector2 dir;
        if (IsPathAvailable == true)
        {
            dir = CurrentPathNode - (Vector2)transform.position;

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

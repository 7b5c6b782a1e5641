/*
 * Laser bullet with a start flag that is synced to clients. The flag is set at launch, or held
 * false until the base delayed-activation timer fires in OnMove, which then sets it once.
 */
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class BulletMoveModule_AskardLaser : BulletMoveModule_Laser
{
    [SyncVar]
    public bool isStart;

    public bool NetworkisStart
    {
        get => isStart;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isStart, 4uL, null);
    }

    public override int OnMove(RaycastHit2D[] hits)
    {   
        if (delayActivateChecker && delayActivateTimer.Update(Time.deltaTime))
        {
            // Clearing the checker stops this branch from running again on later frames.
            NetworkisStart = true;
            delayActivateChecker = false;
        }
        return 0;
    }
    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        if(isDelayActivate)
        {
            NetworkisStart = false;
            return;
        }
        NetworkisStart = true;
    }
}

/*
 * Runs a magic cast animation on the server, driving the cast through callbacks for its begin,
 * channeling check, firing, stop and end.
 */
using System;
using UnityEngine;

public interface ICastAnimation
{
    bool DoCastValidation();
    void CastButtonDownServerside(SkillController skillController, Charm_Magic requiresAnimation, Vector2 attackPoint, Action onBeginCast, Func<EChannelingType> isChannelingMagic, Action<Vector2> onStartFire, Func<bool> isUsingMagic, Action onStopFire, Action onEndCast);
}

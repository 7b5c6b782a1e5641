/*
 * Hidden portal end that links to another end and reports an exit position.
 */
using System;
using UnityEngine;

public interface IHiddenPortal
{
    HiddenPortalSide PassageDir { get; }
    void Connect(IHiddenPortal other, Action onBreak = null);
    Vector2 GetExitPosition();
}

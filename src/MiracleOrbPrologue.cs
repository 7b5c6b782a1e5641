


/*
 * Prologue orb whose select effect uses the orb's own sprite height instead of the actor's.
 */
using UnityEngine;

public class MiracleOrbPrologue : MiracleOrb
{
    protected override void CreateSelectFx(Vector2 pos,float yPos)
    {
        SpriteFx x = SpriteFx.Pool.Spawn(selectFxPrefab, transform.position, null);
        x.SetBodyYPos(miracleSpriteRenderer.transform.localPosition.y);
    }
}

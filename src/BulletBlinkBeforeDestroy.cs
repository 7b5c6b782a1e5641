/*
 * Flashes a sprite more and more often as a bullet's timed destruction approaches. Each time the
 * move module's destroyTimer.Ratio passes nextBlinkRatio, the server sends a client RPC that shows
 * blinkSpriteRenderer. Any instance showing the sprite hides it again once blinkTimer.Update
 * reports true. OnSpawn is hooked to the bullet's onSpawn event on the server only, and it resets
 * the blink timer and the threshold for each pooled reuse.
 */
using Mirror;
using UnityEngine;
[RequireComponent(typeof(BulletMoveModule))]
public class BulletBlinkBeforeDestroy : NetworkBehaviour
{
    
    public SpriteRenderer blinkSpriteRenderer;
    BulletMoveModule bulletMoveModule;
    public float blinkRatio = 0.5f;
    public Timer blinkTimer = new Timer(0.1f);
    private void Start()
    {
        // Only the server subscribes and stores bulletMoveModule; clients never set that field.
        if (!isServer)
        {
            return;
        }
        bulletMoveModule = GetComponent<BulletMoveModule>();
        if (bulletMoveModule && bulletMoveModule.Bullet)
        {
            bulletMoveModule.Bullet.onSpawn += OnSpawn;
        }
    }

    void OnDestroy()
    {
        if (!isServer)
        {
            return;
        }
        if (bulletMoveModule && bulletMoveModule.Bullet)
        {
            bulletMoveModule.Bullet.onSpawn -= OnSpawn;
        }
    }

    void OnSpawn(Bullet bullet)
    {
        blinkTimer.Ratio = 0;
        nextBlinkRatio = blinkRatio;
    }
    private float nextBlinkRatio = 0;
    private void Update()
    {
        // Runs before the server check, so clients also hide the sprite that the RPC turned on.
        if (blinkSpriteRenderer.enabled)
        {
            if (blinkTimer.Update(Time.deltaTime))
            {
                blinkSpriteRenderer.enabled = false;
            }
        }
        
        // Clients stop here because the threshold logic needs bulletMoveModule, which only the
        // server fetched.
        if (!isServer)
        {
            return;
        }
        // Bullets without timed destruction never blink.
        if (!bulletMoveModule.destroyOnTime)
        {
            return;
        }
        if (bulletMoveModule.destroyTimer.Ratio > nextBlinkRatio)
        {
            RpcSetBlink();
            // The threshold climbs a third of the remaining distance to 1 from its old value, so
            // the gaps shrink. With blinkRatio 0.5, a blink at ratio 0.52 sets 0.5+0.48/3=0.66,
            // and a blink at 0.67 then sets 0.66+0.33/3=0.77.
            nextBlinkRatio += (1-bulletMoveModule.destroyTimer.Ratio)/3;
        }
    }

    [ClientRpc]
    private void RpcSetBlink()
    {
        blinkSpriteRenderer.enabled = true;
    }
}

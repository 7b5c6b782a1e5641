/*
 * Runs a pickup on the server. It despawns when despawnTimer elapses, blinks its sprite faster as
 * that timer advances, and checks nearby rigidbodies on each collisionTimer tick. The first unit
 * whose enabled DARKCLOUD combo effect accepts a cloud from AddCloudByBread consumes it. That
 * unit's client gets the acquire sound, every client gets the acquire effect, and the object is
 * destroyed across the network.
 */
using UnityEngine;
using Mirror;
using FMODUnity;

public class LightningBread : NetworkBehaviour
{
    public GameObject acquireFxPrefab;
    public StudioEventEmitter acquireSoundEvent;

    [Header("Despawn Blink")]
    public SpriteRenderer spriteRenderer;
    private Timer despawnTimer = new Timer(12f);
    private bool hide;
    private Timer blinkTimer = new Timer(0.09f);

    [Header("Collision")]
    private Timer collisionTimer = new Timer(0.2f);
    private float radius = 1.25f;
    /// <summary>
    /// A buffer of 5 shared by every instance. Only the first hit entries are read.
    /// </summary>
    private static TopdownRigidbody[] cached = new TopdownRigidbody[5];

    /// <summary>
    /// ServerCallback limits Update to the server, so the blinking colour changes are also made
    /// only on the server instance.
    /// </summary>
    [ServerCallback]
    private void Update()
    {
        if (despawnTimer.Update(Time.deltaTime))
        {
            NetworkServer.Destroy(gameObject);
        }

        // Picks the blink speed. Above Ratio 0.9 it is 4 while hidden and 2 while shown. Otherwise
        // it is 1.75 while hidden, 1.5 above 0.75 and 0.5 above 0.5. Below that the multiplier is
        // 0, the blink timer does not advance and the sprite stays as it is.
        float blinkMultiplierNum = 0f;
        if (despawnTimer.Ratio > 0.9f)
        {
            if (hide)
            {
                blinkMultiplierNum = 4f;
            }
            else
            {
                blinkMultiplierNum = 2f;
            }
        }
        else if (hide)
        {
            blinkMultiplierNum = 1.75f;
        }
        else if (despawnTimer.Ratio > 0.75f)
        {
            blinkMultiplierNum = 1.5f;
        }
        else if (despawnTimer.Ratio > 0.5f)
        {
            blinkMultiplierNum = 0.5f;
        }

        if (blinkTimer.Update(Time.deltaTime * blinkMultiplierNum))
        {
            // Each tick flips between an alpha of 0.125 and full opacity.
            hide = !hide;
            if (hide)
            {
                spriteRenderer.color = new Color(1f, 1f, 1f, 0.125f);
            }
            else
            {
                spriteRenderer.color = new Color(1f, 1f, 1f, 1f);
            }
        }

        if (collisionTimer.Update(Time.deltaTime))
        {
            // Searches a radius of 1.25 around the bread.
            int hit = TopdownSpatialHash.CircleCastNonAlloc(transform.position, radius, cached);
            for (int i = 0; i < hit; i++)
            {
                UnitAvatar unitAvatar = cached[i].GetComponent<UnitAvatar>();
                if (unitAvatar && unitAvatar.Inventory)
                {
                    var comboEffect = unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
                    if (comboEffect != null && comboEffect.isEnabled)
                    {
                        var darkCloud = comboEffect as ComboEffect_DarkCloud;
                        if(darkCloud != null)
                        {
                            if(darkCloud.AddCloudByBread() == true)
                            {
                                // The host's own unit plays the sound here, as a message
                                // queued for the host client would arrive after the destroy
                                // below; another client's unit gets it sent to its connection.
                                if(unitAvatar.connectionToClient is LocalConnectionToClient)
                                {
                                    if (acquireSoundEvent)
                                    {
                                        acquireSoundEvent.Play();
                                    }
                                }
                                else if (unitAvatar.connectionToClient != null)
                                {
                                    TargetAcquire(unitAvatar.connectionToClient);
                                }
                                // The effect goes to every client. Destroying and returning here
                                // lets one bread feed only one unit.
                                RpcAcquire();
                                NetworkServer.Destroy(gameObject);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    [TargetRpc]
    void TargetAcquire(NetworkConnectionToClient conn)
    {
        if (acquireSoundEvent)
        {
            acquireSoundEvent.Play();
        }
    }

    [ClientRpc]
    void RpcAcquire()
    {
        if (acquireFxPrefab)
        {
            SpriteFx.Pool.Spawn(acquireFxPrefab, transform.position);
        }
    }
}

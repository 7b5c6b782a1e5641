/*
 * Gives a SpriteFx a hop: each spawn picks an upward pop and a random sideways drift. While
 * spawned, the object moves by the drift and the sprite body rises or falls through SpriteFx.YPos
 * and SetBodyYPos under a constant pull of 25 times gravityScale. Reaching height zero either
 * despawns at once or, with delayedDespawn, bounces and despawns half a second later.
 */
using UnityEngine;

public class GravityFx : MonoBehaviour
{
    public SpriteFx spriteFx;
    public float gravityScale = 1f;

    public bool useRandomMoveVelocity = true;

    public bool usePopOnSpawn = true;

    private Vector3 moveVelocity = Vector3.zero;
    private float gravityVelocity = 0f;
    public bool delayedDespawn;
    bool despawn;

    private void Awake()
    {
        spriteFx.onSpawned += OnSpawned;
    }

    void Update()
    {
        if (!spriteFx.IsSpawned)
        {
            return;
        }

        transform.position += moveVelocity * Time.deltaTime;

        gravityVelocity += -25f * gravityScale * Time.deltaTime;
        float yPos = (float)spriteFx.YPos + gravityVelocity * Time.deltaTime;

        if (yPos <= 0f)
        {
            if (delayedDespawn)
            {
                // Reverses and halves the fall speed, so -6 becomes 3; the despawn flag limits
                // Invoke to one call per spawn.
                gravityVelocity *= -0.5f;

                if (!despawn)
                {
                    despawn = true;
                    Invoke("Despawn", 0.5f);
                }
            }
            else
            {
                yPos = 0f;
                spriteFx.Despawn();
            }
        }
        else
        {
            spriteFx.SetBodyYPos(yPos);
        }
    }

    void OnSpawned()
    {
        if (usePopOnSpawn)
        {
            gravityVelocity = Random.Range(4f, 6f);
        }
        else
        {
            gravityVelocity = 0f;
        }

        if (useRandomMoveVelocity)
        {
            moveVelocity = (Vector3)(Random.insideUnitCircle * 2f);
        }
        else
        {
            moveVelocity = Vector3.zero;
        }

        despawn = false;
    }

    void Despawn()
    {
        spriteFx.Despawn();
    }
}

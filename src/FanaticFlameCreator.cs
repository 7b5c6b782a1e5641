/*
 * Moves a networked flame trail emitter on the server. Each frame it moves along moveDir at
 * moveSpeed. Each createIntervalTimer tick it tells all clients to spawn a pooled FanaticFlame at
 * a slightly random point. It ends when lifeTimer runs out or when it touches a blocking layer.
 */
using UnityEngine;
using Mirror;

public class FanaticFlameCreator : NetworkBehaviour
{
    public Vector2 moveDir = Vector2.zero;
    public float moveSpeed = 10f;

    public Timer lifeTimer = new Timer(2f);

    public Timer createIntervalTimer = new Timer(0.2f);
    public float errorRadius = 0.25f;

    public float flameLifeTime = 2f;

    public UnitAvatar owner;

    private Timer raycastIntervalTimer = new Timer(0.05f);

    [ServerCallback]
    private void Update()
    {
        if(!NetworkServer.active)
        {
            return;
        }

        if(raycastIntervalTimer.Update(Time.deltaTime))
        {
            if(Physics2D.OverlapCircle(this.transform.position, 0.1f, CombatManager.BlockCharacterLayerMask) != null)
            {
                // Hitting a blocker fills the life timer, so the lifeTimer.Update below ends the
                // emitter in the same frame.
                this.lifeTimer.Ratio = 1f;
            }
        }

        if (lifeTimer.Update(Time.deltaTime))
        {
            NetworkServer.Destroy(this.gameObject);
        }
        else
        {
            this.transform.position += (Vector3)this.moveDir * this.moveSpeed * Time.deltaTime;
        }

        // No flames are spawned once the life is used up.
        if (!lifeTimer.Check() && createIntervalTimer.Update(Time.deltaTime))
        {
            // Jitter is inside a circle of errorRadius, 0.25 by default.
            var errorPos = Random.insideUnitCircle * errorRadius;
            var pos = this.transform.position + (Vector3)errorPos;

            RpcCreateFlame(pos);
        }
    }

    [ClientRpc]
    private void RpcCreateFlame(Vector3 pos)
    {
        var flame = FanaticFlame.Pool.Spawn(pos);
        flame.lifeTimer.time = this.flameLifeTime;

        if (isServer)
        {
            // Only server-side flames get a faction layer, so only the server applies their buffs.
            flame.SetHostileFactionLayer(owner.GetHostileFactionLayers());
        }
    }
}

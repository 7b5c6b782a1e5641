/*
 * Follows its owner on the server and plays a critical-swing effect on every client. Update eases
 * the crown toward the owner plus offset, keeps its body just above the owner's sprite, and flips
 * it to face the way it moves. SetOwner must be called before CreateCriticalSwing, which is
 * effective only on the server and sends the owner's position in an RPC.
 */
using Mirror;
using UnityEngine;

public class CrownOfPride : NetworkBehaviour
{
    
    private UnitAvatar owner;
    public Vector3 offset;

    public Transform centerLight;

    public GameObject criticalSwingFxPrefab;

    public FMODUnity.StudioEventEmitter criticalSoundEvent;

    TopdownActorRenderingMetadata TopdownActor { 
        get; set;
    }

    private void Awake()
    {
        TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    [ServerCallback]
    private void Update()
    {
        if(!NetworkServer.active)
        {
            return;
        }
        if(owner)
        {
            // The gap to the target point is owner position plus offset, minus the crown's
            // position.
            Vector3 toFollowPoint = owner.transform.position - transform.position + offset;

            // Sits the body one 0.0625 step above the top of the owner's sprite (owner YPos plus
            // height).
            this.TopdownActor.body.localPosition = new Vector3(0f, owner.TopdownActor.YPos + owner.TopdownActor.size.y + 0.0625f, 0f);
            // Moves a fraction of the gap each frame: at 60 fps, 20 times 1/60 closes one third of
            // it.
            transform.position += toFollowPoint * 20f * Time.deltaTime;
            // With no horizontal gap the last facing is kept instead of being forced one way.
            if (Mathf.Abs(toFollowPoint.x) > float.Epsilon)
            {
                Vector3 localScale = transform.localScale;
                localScale.x = Mathf.Sign(toFollowPoint.x) * Mathf.Abs(localScale.x);
                transform.localScale = localScale;
            }
        }
    }

    public void SetOwner(UnitAvatar owner)
    {
        this.owner = owner;
    }

    public void CreateCriticalSwing()
    {
        if(isServer)
        {
            // Uses owner, so SetOwner must have been called before this runs on the server.
            RpcCreateCriticalSwing(owner.transform.position, TopdownActor.YPos + centerLight.localPosition.y);
        }
    }

    [ClientRpc]
    public void RpcCreateCriticalSwing(Vector2 pos, float yPos)
    {
        SpriteFx spriteFx = SpriteFx.Pool.Spawn(criticalSwingFxPrefab, pos, null);
        spriteFx.SetBodyYPos(yPos);

        if(criticalSoundEvent)
        {
            criticalSoundEvent.Play();
        }
    }
}

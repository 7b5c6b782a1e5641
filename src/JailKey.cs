/*
 * A key prop that drops onto the ground on clients and is picked up once by a player. Update
 * applies simple gravity to the visible body. AcquireKey routes through a server command that
 * broadcasts RpcAcquireKey, which hides the key, disables interaction and plays effects, and the
 * command also starts a cut scene for the acquiring actor.
 */
using Mirror;
using Newtonsoft.Json;
using UnityEngine;

public class JailKey : NetworkBehaviour
{
    public GameObject acquireFxPrefab;
    public NetworkCutScenePlayer cutScenePlayer;
    public TopdownActorRenderingMetadata topdownActor;
    public FMODUnity.StudioEventEmitter acquireSoundEvent;
	public Interactable interactable;


	/// <summary>
	/// Starts at 12 upward and loses 25 per second, so the body peaks about 0.48 s later at 2.88
	/// units before landing at y 0.
	/// </summary>
	private float gravityVelocity = 12f;



	private void Update()
	{
		if (base.isClient)
		{
            if (topdownActor.bodyRenderer.enabled)
            {
                Vector3 pos = topdownActor.body.localPosition;
                gravityVelocity += -25f * Time.deltaTime;
                pos.y += gravityVelocity * Time.deltaTime;
                if (pos.y <= 0)
                {
                    gravityVelocity = 0f;
                    pos.y = 0f;
                }

                // Only height is kept, and x and z are always reset to 0.
                topdownActor.body.localPosition = new Vector3(0, pos.y, 0);
            }
		}
	}

    public void AcquireKey(GameObject actor)
    {
		if(actor.TryGetComponent<PlayerAvatar>(out var pa))
        {
            CmdAcquireKey(pa.gameObject);
        }
    }

    [Command(requiresAuthority = false)]
    void CmdAcquireKey(GameObject actor)
    {
        RpcAcquireKey(actor.transform.position);
        cutScenePlayer.PlayCutSceneAnyClient(actor);
    }

    [ClientRpc]
    void RpcAcquireKey(Vector3 position)
    {
        if (acquireFxPrefab)
        {
            SpriteFx.Pool.Spawn(acquireFxPrefab, position, null).SetBodyYPos(this.topdownActor.CenterYPos);
        }
        this.topdownActor.bodyRenderer.gameObject.SetActive(false);
        if (this.topdownActor.Shadow)
        {
            this.topdownActor.Shadow.gameObject.SetActive(false);
        }
        if (interactable)
        {
            interactable.enabled = false;
        }
        if (acquireSoundEvent)
        {
            acquireSoundEvent.Play();
        }
	}
}

using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// A glitched copy of Askard that hangs above a spot during the glitch stomp pattern and drops on
/// it after its wait, striking the spot and throwing out the same bullet ring as Askard's stomp.
/// </summary>
public class AskardGlitchObject_Stomp : NetworkBehaviour
{
    /// <summary>
    /// The drawn body; its local y is the copy's height.
    /// </summary>
    public Transform body;
    public float fallSpeed = 40f;
    public float warningRadius = 4f;
    public GameObject stompFxPrefab;

    [SyncVar]
    private float height;

    private Unit_Askard_Chapter2 owner;
    private Coroutine stompCoroutine;

    void Update()
    {
        if (body)
        {
            Vector3 local = body.localPosition;
            local.y = height;
            body.localPosition = local;
        }
    }

    /// <summary>
    /// Server only: hangs height above position for waitTime, then falls and strikes. order only
    /// staggers the copies, which the caller already folds into waitTime.
    /// </summary>
    [Server]
    public void StartStomp(Unit_Askard_Chapter2 owner, Vector3 position, float height, float waitTime, int order)
    {
        this.owner = owner;
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        this.height = height;

        if (stompCoroutine != null)
        {
            StopCoroutine(stompCoroutine);
        }

        stompCoroutine = StartCoroutine(StompCoroutine(waitTime));
    }

    private IEnumerator StompCoroutine(float waitTime)
    {
        RpcCreateWarning(transform.position, waitTime);

        yield return new WaitForSeconds(waitTime);

        while (height > 0f)
        {
            height = Mathf.Max(0f, height - fallSpeed * Time.deltaTime);
            yield return null;
        }

        RpcCreateStompFx(transform.position);

        if (owner)
        {
            Vector3 position = transform.position;

            if (owner.stompCollisionPrefab && MeleeCollision.Pool != null)
            {
                MeleeCollision.Pool.Spawn(owner.stompCollisionPrefab.gameObject, position, false, EDamageFromType.None, null,
                    owner.RequestStandardDamage() * owner.stompDamage, 25, 5f, owner, owner.GetHostileFactionLayers(EDamageFromType.None),
                    0f, position, position);
            }

            if (owner.stompBulletPrefab && Bullet.Pool != null && owner.stompBulletCount > 0)
            {
                float step = 360f / owner.stompBulletCount;
                float start = step * 0.5f + Random.Range(0f, 360f);
                for (int i = 0; i < owner.stompBulletCount; i++)
                {
                    Vector3 dir = BratavexUtility.GetVector3FromAngle(start + step * i);
                    dir.y *= 0.75f;
                    Bullet.Pool.Spawn(owner.stompBulletPrefab, position + dir, false, EDamageFromType.None, null,
                        owner.RequestStandardDamage() * owner.stompDamage, 25, 5f, owner, owner.GetHostileFactionLayers(EDamageFromType.None),
                        0.3f, position, position + dir);
                }
            }
        }

        stompCoroutine = null;
    }

    [ClientRpc]
    private void RpcCreateWarning(Vector3 position, float time)
    {
        if (owner && CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(owner))
        {
            return;
        }

        AOEWarningFactory.CreateAoe_Ellipse(position, position, AOEWarningFactory.HostileWarningColor, warningRadius, time);
    }

    [ClientRpc]
    private void RpcCreateStompFx(Vector3 position)
    {
        if (stompFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(stompFxPrefab, position, null);
        }
    }

    /// <summary>
    /// Stops the drop and removes the copy on every peer.
    /// </summary>
    [Server]
    public void Destroy()
    {
        if (stompCoroutine != null)
        {
            StopCoroutine(stompCoroutine);
            stompCoroutine = null;
        }

        NetworkServer.Destroy(gameObject);
    }
}

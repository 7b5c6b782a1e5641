/*
 * Draws a boss laser that grows from a tree along a synced direction until it reaches 60 units or
 * hits a tile, damages whatever it covers, then fades out and is destroyed. Only direction is
 * synced. Each client runs ClientExpandCoroutine, which waits 1 s and lets Update grow length at
 * expandSpeed. Once growth stops it waits 4 s more and sets isDisappearing, which moves all three
 * animators to DISAPPEAR. Every frame, Update sizes the head and body sprites from length. On the
 * server it also applies box-shaped damage with a per-target cooldown, and it destroys the object
 * 1 s after disappearing begins. In hard mode, an animation event spawns pairs of side bullets
 * along the body.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Update also runs in the editor, so sprite sizes follow length outside play mode; the
/// Application.isPlaying check keeps damage and destruction out of edit mode.
/// </summary>
[ExecuteAlways]
public class QBossTreeLaser : NetworkBehaviour
{
	[SyncVar]
	public Vector2 direction = Vector2.zero;

	public Vector2 Networkdirection
	{
		get => direction;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref direction, 1uL, null);
	}

	public float length;

	public float expandSpeed = 10f;

	private const float MaxLength = 60f;

	/// <summary>
	/// This value is negative, so the tile raycast stops 1 unit short of the laser's tip, and it is
	/// clamped to zero for short lasers.
	/// </summary>
	private float expandSkinWidth = -1f;

	[Header("Collision")]
	public float collideSizeX = 1.5f;

	public Timer collisionTimer = new Timer(0.2f);

	private bool isExpanding;

	public bool collidedTile;

	public EventReference expandSound;

	private UnitAvatar owner;

	private float damage;

	/// <summary>
	/// Targets that were hit recently; an entry blocks further hits on its target until its timer
	/// reaches AttackedCooldown.
	/// </summary>
	private readonly List<AttackedEntry> attackedList = new List<AttackedEntry>();

	private const float AttackedCooldown = 0.5f;

	public EventReference collisionSound;

	/// <summary>
	/// Shared by every instance and reused for each overlap query.
	/// </summary>
	private static Collider2D[] cachedColliders = new Collider2D[20];

	[Header("Disappearing")]
	public bool isDisappearing;

	public SpriteRenderer headRenderer;

	public SpriteRenderer bodyRenderer;

	public SpriteRenderer bodySecondRenderer;

	public Sprite headCollidedSprite;

	public Animator2D_Basic originAnimator;

	public Animator2D_Basic bodyAnimator;

	public Animator2D_Basic headAnimator;

	/// <summary>
	/// Advances only while the server sees isDisappearing; when it fires, the object is destroyed.
	/// </summary>
	private Timer destroyTimerAfterDisappearing = new Timer(1f);

	[Header("Point Bullet")]
	public bool isHardMode;

	public GameObject pointBulletPrefab;

	public EventReference fireBulletSound;

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		Matrix4x4 matrix = Gizmos.matrix;
		Gizmos.matrix = Matrix4x4.TRS(base.transform.position, base.transform.rotation, Vector3.one);
		// Matches the damage box in Update, drawn in the laser's local space with its base at the
		// origin.
		Gizmos.DrawWireCube(new Vector3(0f, length * 0.5f, 0f), new Vector3(collideSizeX, length, 0f));
		float headLength = Mathf.Min(length, 2f);
		float bodyLength = length - headLength;
		if (bodyLength >= 1f)
		{
			// Marks the same spawn points that Anim_CreateBullet uses.
			for (float bulletOffset = bodyLength - 1f; bulletOffset >= 0f; bulletOffset -= 2f)
			{
				Gizmos.DrawWireSphere(new Vector3(0f, bulletOffset, 0f), 0.25f);
			}
		}
		Gizmos.matrix = matrix;
	}

	private void Start()
	{
		var animatorTransitions = new List<FSMTransitionMetadata>()
		{
	        new FSMTransitionMetadata("IDLE", "DISAPPEAR", new FSMTransitionCriteria(() => { return isDisappearing; }), false)
        };
		originAnimator.SetTransition(animatorTransitions);
		bodyAnimator.SetTransition(animatorTransitions);
        headAnimator.SetTransition(animatorTransitions);
		
		// Clears any length left over from the inspector or edit mode, so the laser starts
		// collapsed.
		length = 0f;
	}

	[Server]
	public void Initialize(UnitAvatar owner, Vector2 direction, float damage, bool isHardMode)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void QBossTreeLaser::Initialize(UnitAvatar,UnityEngine.Vector2,System.Single,System.Boolean)' called when server was not active");
			return;
		}
		this.owner = owner;
		// Only direction is sent to clients; owner, damage and isHardMode stay on the server.
		Networkdirection = direction;
		this.damage = damage;
		this.isHardMode = isHardMode;
	}

	public override void OnStartClient()
	{
		base.OnStartClient();
		StartCoroutine(ClientExpandCoroutine());
	}

	private System.Collections.IEnumerator ClientExpandCoroutine()
	{
		yield return new WaitForSeconds(1f);
		isExpanding = true;
		if (!expandSound.IsNull)
		{
			RuntimeManager.PlayOneShot(expandSound, base.transform.position);
		}
		// Waits until Update stops growth, either at the 60-unit cap or on hitting a tile.
		while (isExpanding)
		{
			yield return null;
		}
		yield return new WaitForSeconds(4f);
		isDisappearing = true;
	}

	public void ForceDestroy()
	{
		if (!base.isServer)
		{
			return;
		}
		NetworkServer.Destroy(base.gameObject);
	}

    private void Update()
    {
        // The rotation follows the synced direction every frame, and the damage box below reads
        // this angle.
        base.transform.eulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction));
        if (isExpanding)
        {
            length += Time.deltaTime * expandSpeed;
            // Reaching the cap clears isExpanding before the raycast, so the frame that hits 60
            // units skips the tile check.
            if (length >= 60f)
            {
                length = 60f;
                isExpanding = false;
            }
            // Example: at length 0.5 the ray would be -0.5, so it is clamped to 0.
            float rayLength = length + expandSkinWidth;
            if (rayLength < 0f)
            {
                rayLength = 0f;
            }
            if (isExpanding && (bool)Physics2D.Raycast(base.transform.position, direction, rayLength, CombatManager.TileLayerMask))
            {
                isExpanding = false;
                // collidedTile makes the head sprite swap, the sound and the shake happen at most
                // once.
                if (!collidedTile)
                {
                    collidedTile = true;
                    if ((bool)headRenderer && (bool)headCollidedSprite)
                    {
                        headRenderer.sprite = headCollidedSprite;
                    }
                    if (!collisionSound.IsNull)
                    {
                        RuntimeManager.PlayOneShot(collisionSound, base.transform.position);
                    }
                    if ((bool)GameCamera.Instance)
                    {
                        GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, Vector2.one * 0.075f, 0.1f, 1f);
                    }
                }
            }
        }
        if ((bool)headRenderer && (bool)bodyRenderer && !isDisappearing)
        {
            // The head takes up to 2 units and the body gets the rest. At length 7 the body is 5
            // and the head sits at y 5; at length 1.5 the body is 0.
            float headLength = Mathf.Min(length, 2f);
            float bodyLength = length - headLength;
            if (bodyLength < 0f)
            {
                bodyLength = 0f;
            }
            headRenderer.size = new Vector2(headRenderer.size.x, headLength);
            bodyRenderer.size = new Vector2(bodyRenderer.size.x, bodyLength);
            if ((bool)bodySecondRenderer)
            {
                bodySecondRenderer.size = new Vector2(bodySecondRenderer.size.x, bodyLength);
            }
            headRenderer.transform.localPosition = new Vector3(0f, bodyLength, 0f);
        }
        if (!Application.isPlaying)
        {
            return;
        }
        // Damage runs only on the server, and only while the laser has some length and is not
        // disappearing.
        if (base.isServer && length > 0f && !isDisappearing)
        {
            // Walks backward so that RemoveAt does not skip any entries; each entry expires after
            // 0.5 s.
            for (int index = attackedList.Count - 1; index >= 0; index--)
            {
                attackedList[index].timer += Time.deltaTime;
                if (attackedList[index].timer >= 0.5f)
                {
                    attackedList.RemoveAt(index);
                }
            }
            if (collisionTimer.Update(Time.deltaTime))
            {
                // The box is centred halfway along the laser, collideSizeX wide and length long,
                // and rotated by the angle set at the top of Update.
                Vector2 clipCenter = (Vector2)base.transform.position + direction.normalized * length * 0.5f;
                Vector2 clipSize = new Vector2(collideSizeX, length);
                float zRotation = base.transform.eulerAngles.z;
                int hitCount = BratavexPhysics2D.OverlapBox(clipCenter, clipSize, zRotation, cachedColliders, CombatManager.Topdown1FLayerMask);
                for (int i = 0; i < hitCount; i++)
                {
                    if (!cachedColliders[i].TryGetComponent<Hitbox>(out var hitbox))
                    {
                        continue;
                    }
                    CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
                    if (!combatBehaviour)
                    {
                        continue;
                    }
                    bool alreadyAttacked = false;
                    for (int j = 0; j < attackedList.Count; j++)
                    {
                        if (attackedList[j].combatBehaviour == combatBehaviour)
                        {
                            alreadyAttacked = true;
                            break;
                        }
                    }
                    if (!alreadyAttacked)
                    {
                        // With no owner, the hostile layer mask falls back to uint.MaxValue.
                        DamageInstance damage = DamageInstance.GetDamage(owner, "TreeLaser", hitbox.transform.position, (!owner) ? uint.MaxValue : ((long)owner.GetHostileFactionLayers(EDamageFromType.DirectAttack)), this.damage, EDamageType.Projectile, EDamageFromType.DirectAttack, direction.normalized, 0, 0f);
                        combatBehaviour.ApplyDamage(damage);
                        // Once recorded, the target is skipped by later checks within 0.5 s, even
                        // if it stays in the box.
                        attackedList.Add(new AttackedEntry
                        {
                            combatBehaviour = combatBehaviour,
                            timer = 0f
                        });
                    }
                }
            }
        }
        // Destruction happens once destroyTimerAfterDisappearing reports its 1 s.
        if (base.isServer && isDisappearing && destroyTimerAfterDisappearing.Update(Time.deltaTime))
        {
            NetworkServer.Destroy(base.gameObject);
        }
    }

	[AnimatorEvent]
	public void Anim_CreateBullet()
	{
		if (!base.isServer)
		{
			return;
		}
		// Bullets need hard mode, a prefab and an owner; without all three the event does nothing.
		if (!isHardMode || !(bool)pointBulletPrefab || !owner)
		{
			return;
		}
		if (!fireBulletSound.IsNull)
		{
			RuntimeManager.PlayOneShot(fireBulletSound, base.transform.position);
		}
		float headLength = Mathf.Min(length, 2f);
		float bodyLength = length - headLength;
		// A body shorter than 1 unit has no spawn point, which matches the gizmo.
		if (bodyLength < 1f)
		{
			return;
		}
		Vector2 forward = direction.normalized;
		Vector2 side = Vector2.Perpendicular(forward);
		long hostileFactionLayers = owner.GetHostileFactionLayers(EDamageFromType.DirectAttack);
		// Spawn points start 1 unit before the body's end and step back toward the base every 2
		// units. A body of 5 gives offsets 4, 2 and 0, and each point fires one bullet to each
		// side, perpendicular to the laser.
		for (float offset = bodyLength - 1f; offset >= 0f; offset -= 2f)
		{
			Vector2 spawnPosition = (Vector2)base.transform.position + forward * offset;
			Bullet.Pool.Spawn(pointBulletPrefab, spawnPosition, false, EDamageFromType.DirectAttack, "TreeLaser", damage, 0, 0f, owner, hostileFactionLayers, 0f, spawnPosition, spawnPosition + side, null, null, 0f, EDamageElementalType.Physical, true);
			Bullet.Pool.Spawn(pointBulletPrefab, spawnPosition, false, EDamageFromType.DirectAttack, "TreeLaser", damage, 0, 0f, owner, hostileFactionLayers, 0f, spawnPosition, spawnPosition - side, null, null, 0f, EDamageElementalType.Physical, true);
		}
	}

	/// <summary>
	/// One hit record: the target and the seconds since it was hit.
	/// </summary>
	private class AttackedEntry
	{
		public CombatBehaviour combatBehaviour;

		public float timer;
	}
}

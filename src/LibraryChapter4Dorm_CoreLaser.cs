/*
 * One laser beam in the rotating ring. The core sets its centre, radius, box and angle every
 * frame. Update puts the body on the circle at that angle, casts a ray from there to the nearest
 * edge of the box, and stretches the sprite, end marker and damage collider to that length.
 * laserPhase runs from 0 to 1 (active, set by an animation event), to 2 (ending, set by EndLaser,
 * which fades the end sprite), to 3 (deletable).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LibraryChapter4Dorm_CoreLaser : MonoBehaviour
{
	Vector2 laserBoxBottomLeftPoint = Vector2.zero;
	Vector2 laserBoxTopRightPoint = Vector2.zero;
	Vector3 laserCenter = Vector2.zero;
	public float laserAngle;
	/// <summary>
	/// The rounded angle of the box face hit last. Used to rotate spawned fx.
	/// </summary>
	int laserNormalAngle;

	public SpriteRenderer body;
	public Transform end;

	public Animator2D_SpriteRenderer bodyAnimator;
	public Animator2D_SpriteRenderer startAnimator;
	public Animator2D_SpriteRenderer endAnimator;

	float laserCenterRadius;
	SpriteRenderer endSpriteRenderer;
	/// <summary>
	/// 0 = starting, 1 = active, 2 = fading out, 3 = ready to delete.
	/// </summary>
	int laserPhase;

	[Header("Damage Check")]
	public BoxCollider2D damageCheckCollider;
	public Timer damageCheckTimer = new Timer(0.2f);
	bool onDamageCheck;
	public float damage = 8f;
	public float playerDamage = 8f;

	[Header("Fx")]
	public List<GameObject> fxList = new List<GameObject>();
	int fxIndex;

	public bool IsActive()
	{
		return laserPhase == 1;
	}

	public bool IsDeletable()
	{
		return laserPhase == 3;
	}

	// Start is called before the first frame update
	void Start()
	{
		endSpriteRenderer = end.GetComponent<SpriteRenderer>();

		// The body and start animators loop at once and move to END when phase 2 begins. The end
		// animator only loops.
		List<FSMTransitionMetadata> fullyLoopTransition = new List<FSMTransitionMetadata>()
		{
			new FSMTransitionMetadata( "IDLE", "LOOP", () => true, true ),
			new FSMTransitionMetadata( "LOOP", "END", () => laserPhase == 2, false ),
		};

		List<FSMTransitionMetadata> fullyLoopOnceTransition = new List<FSMTransitionMetadata>()
		{
			new FSMTransitionMetadata( "IDLE", "LOOP", () => true, true ),
		};

		bodyAnimator.SetTransition(fullyLoopTransition);
		startAnimator.SetTransition(fullyLoopTransition);
		endAnimator.SetTransition(fullyLoopOnceTransition);		
	}


	public void SetLaserCenter(Vector3 center, float radius)
	{
		laserCenter = center;
		laserCenterRadius = radius;
	}

	public void SetLaserbBox(Vector2 bottomLeft, Vector2 topRight)
	{
		laserBoxBottomLeftPoint = bottomLeft;
		laserBoxTopRightPoint = topRight;
	}

	public void TurnOnDamageCheck()
	{
		onDamageCheck = true;
	}

	public void UpdateLaser()
	{
		// The beam's origin sits on the ring, and the sprite rotates to the laser angle.
		Vector3 bodyPosition = laserCenter + BratavexUtility.GetVector3FromAngle(laserAngle) * laserCenterRadius;
		body.transform.position = bodyPosition;
		body.transform.eulerAngles = new Vector3(0f, 0f, laserAngle);

		float laserSize = 0f;

		Vector2 laserDirection = BratavexUtility.GetVector3FromAngle(laserAngle);

		Vector2 startPoint = (Vector2)bodyPosition;

		Vector2 dir = (Vector2)laserDirection;

		// minT stays at MaxValue if no edge is hit ahead of the origin. laserSize then stays 0 and
		// the beam collapses.
		float minT = float.MaxValue;
		Vector2 hitNormal = Vector2.zero;

		// Edges parallel to the beam are skipped, which avoids dividing by a near-zero component.
		// For example, with dir (1,0), origin (0,0) and box ±1.5, only the x edges are tested. The
		// left edge gives t = −1.5 and is rejected. The right edge gives 1.5 with normal (−1,0).
		if (Mathf.Abs(dir.x) > 0.0001f)
		{
			float t1 = (laserBoxBottomLeftPoint.x - startPoint.x) / dir.x;
			if (t1 > 0)
			{
				float y1 = startPoint.y + dir.y * t1;
				if (y1 >= laserBoxBottomLeftPoint.y && y1 <= laserBoxTopRightPoint.y)
				{
					// The parameter is converted to a distance along dir, so the length stays
					// correct even if dir is not unit length.
					float dist = t1 * dir.magnitude;
					if (dist < minT) { minT = dist; hitNormal = new Vector2(1, 0); }
				}
			}
		}

		if (Mathf.Abs(dir.x) > 0.0001f)
		{
			float t1 = (laserBoxTopRightPoint.x - startPoint.x) / dir.x;
			if (t1 > 0)
			{
				float y1 = startPoint.y + dir.y * t1;
				if (y1 >= laserBoxBottomLeftPoint.y && y1 <= laserBoxTopRightPoint.y)
				{
					float dist = t1 * dir.magnitude;
					if (dist < minT) { minT = dist; hitNormal = new Vector2(-1, 0); }
				}
			}
		}

		if (Mathf.Abs(dir.y) > 0.0001f)
		{
			float t1 = (laserBoxBottomLeftPoint.y - startPoint.y) / dir.y;
			if (t1 > 0)
			{
				float x1 = startPoint.x + dir.x * t1;
				if (x1 >= laserBoxBottomLeftPoint.x && x1 <= laserBoxTopRightPoint.x)
				{
					float dist = t1 * dir.magnitude;
					if (dist < minT) { minT = dist; hitNormal = new Vector2(0, 1); }
				}
			}
		}

		if (Mathf.Abs(dir.y) > 0.0001f)
		{
			float t1 = (laserBoxTopRightPoint.y - startPoint.y) / dir.y;
			if (t1 > 0)
			{
				float x1 = startPoint.x + dir.x * t1;
				if (x1 >= laserBoxBottomLeftPoint.x && x1 <= laserBoxTopRightPoint.x)
				{
					float dist = t1 * dir.magnitude;
					if (dist < minT) { minT = dist; hitNormal = new Vector2(0, -1); }
				}
			}
		}


		if (minT < float.MaxValue)
		{
			laserSize = minT;

			if(hitNormal != Vector2.zero)
            {
				laserNormalAngle = Mathf.RoundToInt(BratavexUtility.GetAngleFromVector(hitNormal));
			}
		}


		// The beam grows along local y. The end marker sits at the tip, and the collider is
		// centred halfway with the full length.
		body.size = new Vector2(body.size.x, laserSize);
		end.localPosition = new Vector3(0f, laserSize, 0f);

		damageCheckCollider.transform.localPosition = new Vector3(0f, laserSize * 0.5f, 0);
		damageCheckCollider.size = new Vector2(damageCheckCollider.size.x, laserSize);
	}

	/// <summary>
	/// One result buffer shared by every laser instance. It is read right after each overlap call.
	/// </summary>
	static Collider2D[] colliders = new Collider2D[20];

	// Update is called once per frame
	void Update()
	{
		UpdateLaser();

		if (laserPhase == 1)
		{
			// Damage needs both server enablement and the active phase, and happens only on ticks
			// when damageCheckTimer reports true.
			if (onDamageCheck && damageCheckTimer.Update(Time.deltaTime))
			{
				int damageCount = BratavexPhysics2D.OverlapBox(damageCheckCollider.transform.position, damageCheckCollider.size, laserAngle, colliders, CombatManager.Topdown1FLayerMask);

				for(int i = 0; i < damageCount; ++i)
                {
					if (colliders[i].TryGetComponent<Hitbox>(out var hitbox))
					{
						CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);

						if (combatBehaviour)
						{
							if (combatBehaviour is UnitAvatar ua && !ua.IsDead)
							{
								float valueDamage = damage;

								// Player avatars take playerDamage. Every other living unit takes
								// damage.
								if (ua is PlayerAvatar)
									valueDamage = playerDamage;

								ua.ApplyDamage(DamageInstance.GetDamage(null, null, ua.transform.position, uint.MaxValue, valueDamage, EDamageType.Projectile, EDamageFromType.Trap, BratavexUtility.GetVector2FromAngle(laserAngle)));
							}
						}
					}
				}
			}
		}

		if (laserPhase == 2)
		{
			Color color = endSpriteRenderer.color;

			color.a = Mathf.MoveTowards(color.a, 0f, Time.deltaTime * 4f);

			endSpriteRenderer.color = color;

			// At 4 alpha per second, fading from 1 to below 0.01 takes about 0.25 s.
			if(color.a < 0.01f)
            {
				laserPhase = 3;
			}
		}
	}

	public void EndLaser()
	{
		laserPhase = 2;
	}

	[AnimatorEvent]
	public void Anim_LaserActive()
	{
		laserPhase = 1;
	}

	[AnimatorEvent]
	public void Anim_CreateFx()
	{
		// The fx cycle round-robin through fxList. With 3 entries they go 0, 1, 2, 0. The list
		// must not be empty.
		if(laserPhase == 1)
        {
			SpriteFx.Pool.Spawn(fxList[fxIndex], end.transform.position, null).SetRotation(new Vector3(0, 0, laserNormalAngle));

			++fxIndex;

			if (fxIndex >= fxList.Count)
			{
				fxIndex = 0;
			}
		}

		
	}
}

/*
 * A breakable totem that alternates between a waiting phase and a firing phase. While waiting,
 * fireWaitingTimer runs and drives the overlay sprite. When it elapses, the totem fires volleys on
 * bulletFireTimer, rotating the spread by angleAdd after each volley. Once the accumulated angle
 * passes 360 it returns to waiting. Initialize sets the owner and damage, and registers the totem
 * with the owner when the owner is an Unit_OinkKing.
 */
using UnityEngine;

public class Totem_Bullet : BreakableProp
{
	public CommonOverlaySprite overlaySprite;

	public float fireHeight = 0.25f;
	public Timer bulletFireTimer = new Timer(2.5f);
	public GameObject bulletPrefab;
	public float damage = 10f;
	public int bulletCount = 2;

	[Header("Start Fire")]
	public Timer fireWaitingTimer = new Timer(3f);
	public float angleAdd = 24f;

	bool isFiring;
	float fireAngle;

	UnitAvatar owner;

	protected override void Update()
	{
		base.Update();

		if (isFiring == true)
		{
			if (bulletFireTimer.Update(Time.deltaTime))
			{
				for (int i = 0; i < 3; i++)
				{
					// spawn bullet
					Vector3 dirFire = BratavexUtility.GetVector3FromAngle(360f / bulletCount * i + fireAngle);
					Bullet bullet = Bullet.Pool.Spawn(bulletPrefab, transform.position, false, EDamageFromType.None, null, damage, 0, 0f, owner,
						owner.GetHostileFactionLayers(EDamageFromType.None), fireHeight,
						transform.position, transform.position + dirFire);


					// Keeps the totem's own bullets from hitting the totem itself.
					bullet.ignored.Add(this);
				}

				fireAngle += angleAdd;
				// With angleAdd 24, the angle after n volleys is 24n, so the sixteenth volley
				// (384) ends the firing phase. 360 alone is not enough to stop it.
				if (fireAngle > 360f)
				{
					isFiring = false;
					fireAngle = 0f;
				}
			}
		}
		else if (fireWaitingTimer.Update(Time.deltaTime))
		{
			// Puts the fire timer at its full ratio so the first volley does not wait out a whole
			// interval.
			bulletFireTimer.Ratio = 1f;
			isFiring = true;
		}

		// set totem sprite
		overlaySprite.ratio = isFiring ? 0f : fireWaitingTimer.GetTimer() - 2f;
	}

	public void Initialize(UnitAvatar owner, float damage)
	{
		this.owner = owner;
		this.damage = damage;
		if (owner is Unit_OinkKing unit)
		{
			unit.AddTotem(this);
		}
	}

	public override bool Weaved()
	{
		return true;
	}
}

/*
 * A wall-mounted dragon-head trap that fires fire bullets in a fixed direction while it is
 * enabled. Export and Import save and load its angle as XML. Update picks the facing sprite from
 * the angle in both editor and play mode. On the server, while isAvailable is true, it alternates
 * between fireWaitTimer and bursts of fireCount shots spaced by fireTimer. NetworkisAvailable is
 * the property that marks the value dirty for sync. SetAvailable writes the field directly.
 */
using System.Globalization;
using System.Xml.Linq;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

// 파괴되지 않는 용머리 함정
[ExecuteAlways]
public class Trap_Drago : NetworkBehaviour, IXml, ITrap
{
	[Header("Angle")]
	[SyncVar]
	public float fireAngle = 40f;

	[Header("Fire")]
	public Timer fireWaitTimer = new Timer(2f);
	public Timer fireTimer = new Timer(.2f);
	/// <summary>
	/// After the last shot, one more fireTimer tick resets the counter before the next wait begins.
	/// </summary>
	public int fireCount = 3;
	public float bulletDamage = 10f;
	public GameObject bulletPrefab;

	bool isFiring;
	int fireCounter;

	[SyncVar]
	public bool isAvailable;

	public bool NetworkisAvailable
	{
		get => isAvailable;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isAvailable, 2uL, null);
	}

	[Header("Available On Battle")]
	[Header("Sprite")]
	public SpriteRenderer spriteRenderer;
	public Sprite[] sprites = new Sprite[5];

	public void SetAvailable(bool active)
	{
		isAvailable = active;
	}

	private void OnDrawGizmos()
	{
		Vector2 dirFire = BratavexUtility.GetVector2FromAngle(fireAngle);
		GizmosExtensions.DrawArrowLine(transform.position, transform.position + (Vector3)dirFire * 10f);
	}

	public XElement Export()
	{
		XElement element = new XElement("drago");
		XElement angleElement = new XElement("angle", fireAngle);
		element.Add(angleElement);
		return element;
	}

	public void Import(XElement element)
	{
		// Looks for a drago child element. The angle is left as it is when that element or its
		// angle child is absent.
		XElement backwordElement = element.Element("drago");
		if (backwordElement == null) return;

		XElement angle = backwordElement.Element("angle");
		if (angle != null)
			fireAngle = float.Parse(angle.Value, CultureInfo.InvariantCulture);
	}

	private void Update()
	{
		if (sprites.Length > 0)
		{
			float offset = 360f / sprites.Length;
			// Each sprite covers an equal arc centred on its angle. With 5 sprites the offset is
			// 72. An angle of 40 gives (40 + 36) / 72 = 1.05, so sprite 1. An angle of 350 gives
			// 386 / 72 = 5.36, or 5, which wraps to sprite 0.
			int spriteIdx = Mathf.FloorToInt((Mathf.Repeat(fireAngle, 360f) + (offset * 0.5f)) / offset);
			if (spriteIdx >= sprites.Length) spriteIdx = 0;

			spriteRenderer.sprite = sprites[spriteIdx];
		}

		// Firing runs only in play mode and on the server. ExecuteAlways keeps Update running in
		// the editor for the sprite alone.
		if (Application.isPlaying && isServer && isAvailable)
		{
			if (!isFiring)
			{
				if (fireWaitTimer.Update(Time.deltaTime))
				{
					isFiring = true;
				}
			}
			else
			{
				if (fireTimer.Update(Time.deltaTime))
				{
					if (fireCounter < fireCount)
					{
						fireCounter++;

						// spawn bullet
						float damage = bulletDamage;

						// hard mode applying
						if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("TRAPDAMAGE", out int trapDamagePercentage))
						{
							// A hard-mode TRAPDAMAGE of 50 turns 10 damage into 15.
							damage += damage * (trapDamagePercentage / 100f);
						}

						Vector3 dirFire = BratavexUtility.GetVector3FromAngle(fireAngle);
						// Bullets start one unit out along the firing direction and have no owner.
						// A layer mask of uint.MaxValue lets them hit any faction.
						var bullet = Bullet.Pool.Spawn(bulletPrefab, transform.position + dirFire, false,
							EDamageFromType.Trap, "Trap", damage, 0, 0f, null,
							uint.MaxValue, 0.25f, transform.position + dirFire, transform.position + dirFire * 10,
							null, null, 0f, EDamageElementalType.Fire, true);

						// Lets the ownerless bullet still deal damage.
						bullet.canAttackEvenIfOwnerIsNull = true;
					}
					else
					{
						isFiring = false;
						fireCounter = 0;
					}
				}
			}
		}
	}
}

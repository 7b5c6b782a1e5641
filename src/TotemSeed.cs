/*
 * A thrown seed that flies toward a target point and turns into a totem where it lands. Initialize
 * sets the launch height, direction, speed and an upward push. Update then moves it along the
 * ground plane until the GravityController reports it grounded. At that point it spawns the totem
 * prefab at the landing spot, hands it the owner and half the owner's standard damage, and
 * destroys itself.
 */
using UnityEngine;

public class TotemSeed : MonoBehaviour
{
	public GameObject totemPrefab;

	Vector3 moveVelocity;
	float moveSpeed;
	bool isMoving;

	int additionalTotemCount;

	UnitAvatar owner;

	TopdownActorRenderingMetadata topdownActor;
	GravityController gravityController;

	private void Awake()
	{
		topdownActor = GetComponent<TopdownActorRenderingMetadata>();
		gravityController = GetComponent<GravityController>();
	}

	public void Initialize(UnitAvatar own, float height, Vector3 targetPosition, float speed, int additionalTotem = 0)
	{
		owner = own;
		// Only the direction is kept. Travel speed comes from speed, so a far target is not
		// reached any faster than a near one.
		moveVelocity = (targetPosition - transform.position).normalized;
		moveSpeed = speed;
		additionalTotemCount = additionalTotem;

		// Nothing moves until Initialize runs, so a seed that is never initialized just sits
		// still.
		isMoving = true;
		topdownActor.YPos = height;
		gravityController.AddForce(5f);
	}

	public void Update()
	{
		if (isMoving)
		{
			transform.position += moveSpeed * Time.deltaTime * moveVelocity;
			if (gravityController.IsGrounded)
			{
				isMoving = false;
				var totem = Instantiate(totemPrefab, transform.position, Quaternion.identity, transform.parent).GetComponent<Totem_Bullet>();
				// For example, a standard damage of 40 gives the totem 20 per bullet.
				totem.Initialize(owner, owner.RequestStandardDamage() * 0.5f);

				Destroy(gameObject);
			}
		}
	}
}

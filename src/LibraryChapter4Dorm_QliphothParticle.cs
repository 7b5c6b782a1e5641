/*
 * Waits until a named switch is set, then records the target's position once and flies toward it
 * with growing speed. Within 0.5 units it spawns its destroy fx and removes itself.
 */
using System;
using UnityEngine;

public class LibraryChapter4Dorm_QliphothParticle : MonoBehaviour
{
	[Header("Target Settings")]
	public Transform target;
	Vector3 targetPosition;

	public GameObject destroyFx;

	public float speed = 5f;
	public float speedError = 0.5f;
	float currentSpeed;

	public string switchName = "Chapter4_LionCore_Particle";
	bool isActive;

	private void OnEnable()
	{
		// With speed 5 and speedError 0.5, the starting speed lies between 2.5 and 7.5.
		currentSpeed = speed * (1 + UnityEngine.Random.Range(-speedError, speedError));
	}

	void Update()
	{
		if (isActive)
		{
			// Speed grows by speed units every second, regardless of the randomised start.
			currentSpeed += speed * Time.deltaTime;

			var diff = targetPosition - transform.position;
			transform.position += diff.normalized * currentSpeed * Time.deltaTime;

			if((targetPosition - transform.position).sqrMagnitude < 0.5f * 0.5f)
			{
				if(destroyFx != null)
                {
					SpriteFx.Pool.Spawn(destroyFx, transform.position);
				}

				Destroy(gameObject);
			}
		}
		else
		{
			if (SwitchManager.GetSwitch(switchName))
			{

				isActive = true;

				if (target != null)
				{
					// The position is captured once, so a moving target is not followed. With no
					// target, the particle heads to the world origin.
					targetPosition = target.position;
				}
			}
		}
	}
}

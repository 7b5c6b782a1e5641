/*
 * A client-only visual spear that is created locally when the client starts and destroyed when it
 * stops. Each frame it eases toward the owner and stops minDistance away.
 */
using UnityEngine;
using Mirror;
using UnityObject = UnityEngine.Object;

public class WeaponAddonStaff_ThrowingSpear : WeaponAddonCommon_Status
{
	public GameObject throwingSpearPrefab;

	public float moveSpeed = 12.0f;
	public float minDistance = 0.5f;

	private GameObject throwingSpearInstance;

	private void Update()
	{
		if (isClient && throwingSpearInstance && parent && parent.Networkowner)
		{
			Vector3 d = parent.Networkowner.transform.position - throwingSpearInstance.transform.position;
			// Speed is proportional to the gap beyond minDistance: 2.5 units away gives 2, times
			// 12 for 24 units per second, reaching zero within 0.5 units.
			float dist = Mathf.Max(d.magnitude - minDistance, 0.0f);
			throwingSpearInstance.transform.position += d.normalized * dist * moveSpeed * Time.deltaTime;
		}
	}

	public override void OnStartClient()
	{
		base.OnStartClient();

		if (throwingSpearPrefab != null)
		{
			Vector3 pos = Vector3.zero;
			if (parent && parent.Networkowner)
				pos = parent.Networkowner.transform.position;
			// Uses a plain Instantiate rather than a network spawn, so each client keeps its own
			// copy; falls back to the origin when there is no owner yet.
			throwingSpearInstance = UnityObject.Instantiate(throwingSpearPrefab, pos, Quaternion.identity);
		}
	}

	public override void OnStopClient()
	{
		base.OnStopClient();

		if (throwingSpearInstance != null)
		{
			UnityObject.Destroy(throwingSpearInstance);
			throwingSpearInstance = null;
		}
	}
}

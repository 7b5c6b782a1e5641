/*
 * A breakable marker for a hidden room. Only direct attacks hurt it, and each hit counts for at
 * least 20. When hp reaches zero, it passes its position and hiddenRoomIndex to listeners,
 * despawns over the network and reports the find to the dungeon manager.
 */
using System;
using Mirror;
using UnityEngine;

public class HiddenRoomTriggerCollider : CombatBehaviour
{
	public BoxCollider2D boxCollider;
	public float hp = 50f;

	public int hiddenRoomIndex = -1;

	public event Action<Vector3, int> OnBreakServerside;

	public void SetPassageDir(int dir)
	{
		switch(dir)
		{
			case 0: // left
				boxCollider.size = new Vector2(3f, 1f);
				break;
			case 1: // right
				boxCollider.size = new Vector2(1f, 3f);
				break;
			case 2: // up
				boxCollider.size = new Vector2(3f, 2f);
				boxCollider.offset = new Vector2(0f, 0.5f);
				break;
			case 3: // down
				boxCollider.size = new Vector2(1, 3f);
				break;
		}
    }

    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        if (instance.fromType != EDamageFromType.DirectAttack)
            return EApplyDamageResult.Fail_Absolute;

        var damage = instance.damage;
        // Example: with the default hp of 50, hits of 5, 5 and 30 count as 20, 20 and 30, so the
        // third hit breaks it.
        if (damage <= 20f) 
            damage = 20f;

        hp -= damage;

		if(hp <= 0f)
		{
			Debug.Log("트리거 오브젝트 부서짐", gameObject);
            OnBreakServerside?.Invoke(transform.position, hiddenRoomIndex);
			// Clearing the event after its single invoke means listeners fire only once, even if
			// more damage arrives.
			OnBreakServerside = null;
			NetworkServer.Destroy(gameObject);

			if (DungeonManager.Instance != null)
				DungeonManager.Instance.FoundHiddenRoom();
        }

        return EApplyDamageResult.Success;
    }

}

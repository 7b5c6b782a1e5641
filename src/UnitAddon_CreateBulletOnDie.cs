/*
 * Gives a unit a 33% chance to fire a bullet when it dies. Initialize must be called to hook the
 * unit's OnDie, and OnDestroy unhooks it.
 */
using UnityEngine;

public class UnitAddon_CreateBulletOnDie : MonoBehaviour
{
    public GameObject bulletPrefab;
    public int damage = 10;
    private UnitAvatar unit;

    public void Initialize(UnitAvatar unit)
    {
        this.unit = unit;
        this.unit.OnDie += CreateBullet;
    }

    private void OnDestroy()
    {
        if (!unit)
            return;

        unit.OnDie -= CreateBullet;
        unit = null;
    }

    void CreateBullet(DamageInstance diedFrom)
    {
        if (UnityEngine.Random.Range(0f, 1f) < 0.33f)
        {
            // The bullet starts at this object's position and aims at a random point up to 3 units
            // away. The distance can be under 1, because insideUnitCircle may be shorter than 1
            // before it is scaled by 1 to 3.
            Bullet.Pool.Spawn(bulletPrefab, transform.position, false, EDamageFromType.None, null, damage, 25, 1f, unit, unit.GetHostileFactionLayers(EDamageFromType.None), 0.25f, transform.position,
                transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(1f, 3f));
        }
    }
}

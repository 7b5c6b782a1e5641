using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Lets a bullet's attackingCollider be switched to one of a preset list of colliders by index.
/// </summary>
public class BulletColliderChanger : MonoBehaviour
{
    private Bullet targetBullet;
    public List<Collider2D> colliders = new List<Collider2D>();

    private void Awake()
    {
        targetBullet = GetComponent<Bullet>();
    }

    public void ChangeCollider(int index)
    {
        // Out-of-range indices, including any index into an empty list, are ignored and leave the
        // current collider unchanged.
        if (index<0||index>=colliders.Count)
        {
            return;
        }
        targetBullet.attackingCollider = colliders[index];
    }
    
}

/*
 * A child bullet that shrinks from full size to zero over 0.1 seconds, then destroys itself.
 */
using UnityEngine;

public class Unit_BirdDemon_CircleBullet_Child : MonoBehaviour
{
  private float scale = 1f;
  private void Update()
  {
    scale -= Time.deltaTime * 10f;
    if (scale < 0f)
    {
      Destroy(gameObject);
      return;
    }

    transform.localScale = Vector3.one * scale;
  }
}

/*
 * Spawns fxPrefab from the SpriteFx pool whenever spawnTimer fires, at a random point on the XY
 * plane within spawnRandomRadius of this object, and draws that radius as a magenta gizmo.
 */
using UnityEngine;

public class FxSpawner : MonoBehaviour
{
    public GameObject fxPrefab;
    public Timer spawnTimer = new Timer(0.05f);
    public float spawnTimerRandomRatio = 0.4f;
    public float spawnRandomRadius = 1f;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, spawnRandomRadius);
    }

    void Update()
    {
        if (spawnTimer.Update(Time.deltaTime))
        {
            Vector3 spawnPos = transform.position + (Vector3)(Random.insideUnitCircle * spawnRandomRadius);
            SpriteFx.Pool.Spawn(fxPrefab, spawnPos, (GameObject)null);
            spawnTimer.Ratio = Random.Range(0f, spawnTimerRandomRatio);
        }
    }
}

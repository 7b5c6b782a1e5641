using UnityEngine;

/// <summary>
/// Fire-spark weather: while active, embers from FireSpark.Pool rise from just below the view of
/// the camera it sits on.
/// </summary>
public class FireSparkSpawner : MonoBehaviour
{
    public GameObject[] sparkPrefabs = new GameObject[0];
    // Sparks per second.
    public float spawnRate = 6f;
    // Half width of the band the sparks start in, and how far below the view centre it lies.
    public float spawnHalfWidth = 12f;
    public float spawnDepth = 7f;

    private bool isActive;

    private float spawnTimer;

    public void SetActive(bool value)
    {
        isActive = value;
        spawnTimer = 0f;
    }

    private void Update()
    {
        if (!isActive || spawnRate <= 0f || FireSpark.Pool == null || sparkPrefabs.Length == 0)
        {
            return;
        }

        spawnTimer += Time.deltaTime;
        float interval = 1f / spawnRate;
        while (spawnTimer >= interval)
        {
            spawnTimer -= interval;

            Vector3 position = transform.position + new Vector3(Random.Range(-spawnHalfWidth, spawnHalfWidth), -spawnDepth + Random.Range(-1f, 1f), 0f);
            position.z = 0f;
            FireSpark.Pool.Spawn(sparkPrefabs.GetRandom(), position);
        }
    }
}

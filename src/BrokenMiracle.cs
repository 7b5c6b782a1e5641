/*
 * Emits a one-shot burst of particle prefabs while a named switch is on. Update watches
 * SwitchManager, starts emission on the switch's rising edge and stops and clears on its falling
 * edge. Each timer tick, UpdateParticles spawns a random number of prefabs. Each one removes
 * itself after particleLifetime through DestroyParticleAfterDelay. Once the time or count limit
 * ends generation, hasCompletedGeneration stays true, so the switch can never restart it on this
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BrokenMiracle : MonoBehaviour
{
    [Header("Particle Settings")]
    public GameObject[] particles = new GameObject[0];
    public string switchName = "BrokenMiracle01";

    [Header("Timer Settings")]
    public float spawnInterval = 0.03f;
    public int minParticleCount = 1;
    public int maxParticleCount = 3;

    [Header("Auto Stop Settings")]
    public float maxDuration = 10f;
    public int maxParticleTotal = 30;
    public float particleLifetime = 5f;

    public bool useAutoStop = true;

    [Header("Debug")]
    public bool showDebugLogs = true;

    private bool isActive = false;
    /// <summary>
    /// Never reset, so generation runs at most once per object lifetime.
    /// </summary>
    private bool hasCompletedGeneration = false;
    private Timer particleTimer;
    private float elapsedTime = 0f;
    private int totalParticlesCreated = 0;

    /// <summary>
    /// Counts only live particles, because DestroyParticle removes entries. Expired particles free
    /// room under maxParticleTotal.
    /// </summary>
    private List<GameObject> activeParticles = new List<GameObject>();

    private void Awake()
    {
        particleTimer = new Timer(spawnInterval);
    }

    private void Update()
    {
        bool isActiveChanged = SwitchManager.GetSwitch(switchName);

        // Starts only on the transition into on. The switch must read off and then on again before
        // a stop-and-start can happen.
        if (isActiveChanged && !isActive && !hasCompletedGeneration)
        {
            isActive = true;
            elapsedTime = 0f;
            totalParticlesCreated = 0;
            ClearAllParticles();
            if (showDebugLogs)
            {
                Debug.Log("[BrokenMiracle] 파티클 생성 시작");
            }
        }
        else if (!isActiveChanged && isActive)
        {
            isActive = false;
            ClearAllParticles();
            if (showDebugLogs)
            {
                Debug.Log("[BrokenMiracle] 파티클 생성 중단");
            }
        }

        if (isActive)
        {
            elapsedTime += Time.deltaTime;

            if (useAutoStop)
            {
                if (elapsedTime >= maxDuration)
                {
                    CompleteGeneration();
                    if (showDebugLogs)
                    {
                        Debug.Log($"[BrokenMiracle] 시간 초과로 종료 (경과: {elapsedTime:F1}초)");
                    }
                    return;
                }

                // Counting live particles means this limit trips as soon as 30 exist at once,
                // using the default maxParticleTotal.
                if (activeParticles.Count >= maxParticleTotal)
                {
                    CompleteGeneration();
                    if (showDebugLogs)
                    {
                        Debug.Log($"[BrokenMiracle] 개수 초과로 종료 (활성: {activeParticles.Count}개)");
                    }
                    return;
                }
            }

            UpdateParticles();
        }
    }

    void UpdateParticles()
    {
        // Spawning happens only on frames where particleTimer.Update reports true, so
        // spawnInterval paces the batches.
        if (particleTimer.Update(Time.deltaTime))
        {
            // The integer Random.Range excludes its upper bound, hence the +1. With the defaults 1
            // and 3, a batch is 1, 2 or 3.
            int particleCount = Random.Range(minParticleCount, maxParticleCount + 1);

            if (useAutoStop)
            {
                int availableSpace = maxParticleTotal - activeParticles.Count;
                // Trims the batch to the room left. With 29 live particles and a roll of 3, only 1
                // is spawned.
                particleCount = Mathf.Min(particleCount, availableSpace);

                if (particleCount <= 0)
                {
                    CompleteGeneration();
                    if (showDebugLogs)
                    {
                        Debug.Log($"[BrokenMiracle] 생성 가능한 파티클이 없음 (활성: {activeParticles.Count}/{maxParticleTotal})");
                    }
                    return;
                }
            }

            for (int i = 0; i < particleCount; i++)
            {
                // The chosen prefab is forced active, so inactive templates in particles can still
                // be used.
                GameObject newParticle = Instantiate(particles.GetRandom(), transform.position, Quaternion.identity);
                newParticle.gameObject.SetActive(true);

                activeParticles.Add(newParticle);

                totalParticlesCreated++;

                // A lifetime of 0 or less leaves the particle alive until it is cleared.
                if (particleLifetime > 0)
                {
                    StartCoroutine(DestroyParticleAfterDelay(newParticle, particleLifetime));
                }

                if (showDebugLogs)
                {
                    Debug.Log($"[BrokenMiracle] 파티클 생성 (활성: {activeParticles.Count}/{maxParticleTotal})");
                }
            }
        }
    }

    void CompleteGeneration()
    {
        isActive = false;
        hasCompletedGeneration = true;

        if (showDebugLogs)
        {
            Debug.Log("[BrokenMiracle] 파티클 생성 완료");
        }
    }

    IEnumerator DestroyParticleAfterDelay(GameObject particle, float delay)
    {
        yield return new WaitForSeconds(delay);

        DestroyParticle(particle);
    }

    void DestroyParticle(GameObject particle)
    {
        // Unity-null covers particles already destroyed elsewhere, for example by
        // ClearAllParticles before a lifetime coroutine fires.
        if (particle != null)
        {
            var particleSystem = particle.GetComponent<ParticleSystem>();
            if (particleSystem != null)
            {
                particleSystem.Stop();
            }

            activeParticles.Remove(particle);

            // Destroy is deferred and allowed only in play mode. In edit mode the object is
            // removed with DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(particle);
            }
            else
            {
                DestroyImmediate(particle);
            }

            if (showDebugLogs)
            {
                Debug.Log($"[BrokenMiracle] 파티클 삭제 (활성: {activeParticles.Count}/{maxParticleTotal})");
            }
        }
    }

    void ClearAllParticles()
    {
        // Runs backwards because DestroyParticle removes entries from this same list. The final
        // Clear drops any null entries that were skipped.
        for (int i = activeParticles.Count - 1; i >= 0; i--)
        {
            if (activeParticles[i] != null)
            {
                DestroyParticle(activeParticles[i]);
            }
        }
        activeParticles.Clear();
        totalParticlesCreated = 0;

        if (showDebugLogs)
        {
            Debug.Log("[BrokenMiracle] 모든 파티클 정리 완료");
        }
    }

    void OnDestroy()
    {
        ClearAllParticles();
    }
}

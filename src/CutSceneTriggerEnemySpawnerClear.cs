/*
 * Starts the linked cut scene when the assigned enemy spawner raises OnClear. It subscribes in
 * Start and unsubscribes in OnDestroy.
 */
using UnityEngine;

public class CutSceneTriggerEnemySpawnerClear : MonoBehaviour
{
    public EnemySpawner spawner;
    public CutScenePlayer cutScenePlayer;

    void Start()
    {
        spawner.OnClear += HandleEnemyZoneCleared;
    }

    private void OnDestroy()
    {
        spawner.OnClear -= HandleEnemyZoneCleared;
    }

    void HandleEnemyZoneCleared()
    {
        // Later clears are ignored after the first playback.
        if (!cutScenePlayer.IsPlayable)
            return;

        cutScenePlayer.PlayCutScene();
    }
}

using Mirror;
using UnityEngine;

/// <summary>
/// The arena of the chapter 5 Q boss. After the boss falls its clear cutscene shows the fox,
/// brings in the rescued heroes and plays the closing cutscene.
/// </summary>
public class BossEnvironment_QBossAdv : BossEnvironment
{
    /// <summary>
    /// The arena that is loaded now; set on enable, cleared when that one goes away.
    /// </summary>
    public static BossEnvironment_QBossAdv Current { get; private set; }

    [Header("Clear Event")]
    public QQBossFoxAttackSafeZone fox;
    public SocialAvatarSpawer[] socialAvatarSpawners = new SocialAvatarSpawer[0];
    public CutScenePlayer clearCutScene;
    /// <summary>
    /// Turned on when the wipe with the hero ends: the way on to the hard stage.
    /// </summary>
    public GameObject nextStage_hard;

    void OnEnable()
    {
        Current = this;
    }

    void OnDisable()
    {
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>
    /// Spawns the rescued heroes; only the server spawns, clients receive them.
    /// </summary>
    public void SpawnSocialAvatars()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        foreach (SocialAvatarSpawer spawner in socialAvatarSpawners)
        {
            if (spawner)
            {
                spawner.ManualSpawn();
            }
        }
    }

    public void PlayCutScene()
    {
        if (clearCutScene)
        {
            clearCutScene.PlayCutScene();
        }
    }
}

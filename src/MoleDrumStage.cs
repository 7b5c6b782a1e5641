using System;
using System.Collections;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// The cave stage the mole chieftain drums on: it throws the rocks of the drum pattern, drops the
/// stone that ends the chieftain's death dance, and breaks when the stone hits (synced, so every
/// peer sees the broken stage).
/// </summary>
public class MoleDrumStage : NetworkBehaviour
{
    [Header("Stage")]
    /// <summary>
    /// The hole the chieftain lands in and dances over.
    /// </summary>
    public Transform hole;
    public ParticleSystem caveDustLeft;
    public ParticleSystem caveDustRight;
    public CameraBlend phaseChangePatternCamera;

    [Header("Rocks")]
    /// <summary>
    /// The rock thrown onto a target by the drumming.
    /// </summary>
    public NewWeaponFireData stoneFireData;

    [Header("Stone Fall")]
    public GameObject fallingStoneFxPrefab;
    /// <summary>
    /// Seconds from a stone appearing above the hole to its hit.
    /// </summary>
    public float stoneFallTime = 0.6f;
    public FMODUnity.StudioEventEmitter stoneFallSoundEvent;

    [Header("Break")]
    public GameObject[] intactObjects = new GameObject[0];
    public GameObject[] brokenObjects = new GameObject[0];
    public GameObject breakFxPrefab;

    [SyncVar(hook = "HookIsBroken")]
    public bool isBroken;

    public bool NetworkisBroken
    {
        get => isBroken;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isBroken, 1uL, HookIsBroken);
    }

    private void Start()
    {
        ApplyBroken(false);
    }

    /// <summary>
    /// Throws one rock from the attacker's position onto the target.
    /// </summary>
    public void Hit(float damage, UnitAvatar attacker, Vector3 from, Vector2 target)
    {
        if (!stoneFireData || !attacker)
        {
            return;
        }
        stoneFireData.CreateAttack(EDamageFromType.DirectAttack, damage, "DrumStageStone", false, attacker, from, target);
    }

    /// <summary>
    /// Drops count stones onto the hole one after another; onHit runs once, when the last lands.
    /// </summary>
    public void StoneFall(int count, Action onHit)
    {
        StartCoroutine(StoneFallCoroutine(Mathf.Max(1, count), onHit));
    }

    IEnumerator StoneFallCoroutine(int count, Action onHit)
    {
        Vector3 position = hole ? hole.position : transform.position;
        for (int i = 0; i < count; i++)
        {
            if (fallingStoneFxPrefab)
            {
                SpriteFx.Pool.Spawn(fallingStoneFxPrefab, position, null);
            }
            if (stoneFallSoundEvent)
            {
                stoneFallSoundEvent.Play();
            }
            yield return new WaitForSeconds(stoneFallTime);
        }
        onHit?.Invoke();
    }

    /// <summary>
    /// Server side: the stage breaks for every peer.
    /// </summary>
    public void Break()
    {
        NetworkisBroken = true;
    }

    void HookIsBroken(bool oldValue, bool newValue)
    {
        ApplyBroken(newValue && !oldValue);
    }

    void ApplyBroken(bool justBroke)
    {
        foreach (var intact in intactObjects)
        {
            if (intact)
            {
                intact.SetActive(!isBroken);
            }
        }
        foreach (var broken in brokenObjects)
        {
            if (broken)
            {
                broken.SetActive(isBroken);
            }
        }
        if (justBroke && breakFxPrefab)
        {
            SpriteFx.Pool.Spawn(breakFxPrefab, hole ? hole.position : transform.position, null);
        }
    }
}

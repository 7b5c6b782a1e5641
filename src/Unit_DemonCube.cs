/*
 * Models a unit built from a stack of cubes that loses one cube each time its HP reaches zero,
 * until none are left. The server handler CheckDeadlyDamage lowers the synced cube count. While
 * cubes remain, it also grants temporary invulnerability, heals fully and pops the unit upward.
 * Every peer then runs the OnCurrentCubeCountChanged hook. It hides the topmost child cube, shifts
 * animation frames one cube down and plays effects. At zero it hides the main cube, its reflection
 * and the shadow.
 */
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_DemonCube : Unit_OinkTotem
{
    [Header("Demon Cube")]
    public SimpleAnimator2D mainCubeAnimator;
    public GameObject mainCubeWaterReflectObject;
    public SimpleAnimator2D[] cubeChildAnimators;
    public GameObject[] cubeWaterReflectChildObjects;

    /// <summary>
    /// Counts the remaining cubes, including the main cube. Awake starts it at CubeCount, and it
    /// only ever drops by one per zero-HP hit.
    /// </summary>
    [SyncVar(hook = "OnCurrentCubeCountChanged")]
    private int currentCubeCount;

    public int NetworkcurrentCubeCount
    {
        get => currentCubeCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentCubeCount, 140737488355328uL, OnCurrentCubeCountChanged);
    }

    public GameObject cubeDestroyFxPrefab;

    /// <summary>
    /// Counts every child plus the main cube. For example, three children give 4.
    /// </summary>
    public int CubeCount => cubeChildAnimators.Length + 1;

    private void OnCurrentCubeCountChanged(int oldValue, int newValue)
    {
        // Only decreases react, so the initial assignment in Awake and any increase change no
        // visuals.
        if (oldValue > newValue)
        {
            if (cubeDestroyFxPrefab)
            {
                 SpriteFx.Pool.Spawn(cubeDestroyFxPrefab.name, transform.position, null);
            }

            // Worked case: with 3 children and newValue 3, curArrayIndex is 2. At i=2 the check 3
            // > 2 hides child 2, and at i=1 the check 2 > 2 fails, so only the topmost cube
            // disappears.
            int curArrayIndex = newValue - 1;
            for(int i = cubeChildAnimators.Length-1; i >= 0 ; i--)
            {
                // disable
                if(i + 1 > curArrayIndex)
                {
                    cubeChildAnimators[i].gameObject.SetActive(false);
                    cubeWaterReflectChildObjects[i].SetActive(false);
                }

                // change animation to previous
                if (i - 1 < 0)
                {
                    mainCubeAnimator.SetIdx(cubeChildAnimators[i].CurrentIdx);
                }
                else
                {   
                    cubeChildAnimators[i - 1].SetIdx(cubeChildAnimators[i].CurrentIdx);
                }
            }

            // The last cube is gone, so the main body and its reflection are hidden in place of
            // the hit reaction.
            if(newValue == 0)
            {
                mainCubeAnimator.gameObject.SetActive(false);
                mainCubeWaterReflectObject.SetActive(false);
                InactiveShadow();
            }
            else
            {
                // Only the server clears the attack state and removes warning lines, through the
                // RPC.
                if(isServer)
                {
                    IsAttacking = false;
                    RpcDespawnAllWarningLine();
                }

                if(dieSoundEvent != null)
                {
                   dieSoundEvent.Play();
                }
            }
        }
    }


    public float cubeSize = 0.75f;
    public float cubeDestroyInvulnerableTime = 1.0f;

    protected override void Awake()
    {
        base.Awake();

        OnDamagedServerside += CheckDeadlyDamage;
        // Sets the starting count to the full stack when the object wakes.
        NetworkcurrentCubeCount = CubeCount;
    }

    private void CheckDeadlyDamage(DamageInstance damage)
    {
        // Acts only on a hit that leaves HP at or below zero while cubes remain, so extra damage
        // after the last cube changes nothing.
        if(hp <= 0 && currentCubeCount > 0)
        {
            NetworkcurrentCubeCount = currentCubeCount - 1;
            // The setter has already written the field, so this reads the new count.
            if(currentCubeCount > 0)
            {
                StartTempInvulnerable(cubeDestroyInvulnerableTime);
                // Full heal and a brief invulnerability window let the next cube absorb damage
                // from a fresh HP bar.
                HealPercent(100.0f, true, false);
                // Launches the unit up to cubeSize height, which gives the bounce as a cube breaks
                // away.
                TopdownRigidbody.SetGravityVelocity(3f);
                TopdownRigidbody.YPosition = cubeSize;
            }
        }
    }

    /// <summary>
    /// Hides the ground shadow once the last cube is gone.
    /// </summary>
    private void InactiveShadow()
    {
        if (TopdownActor)
        {
            TopdownActor.InactiveShadow();
        }
    }
}

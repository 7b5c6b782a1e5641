/*
 * Drives a bow's charge-and-release attack across server and clients using the Mirror networking
 * library. The server turns attack button input into a phase value, advances a charge timer while
 * the button is held, and fires a swing on release. The timer's ratio goes to clients through a
 * synced field, and each client picks string and body sprites from it. Clients keep their own
 * animation indices and timers, which a client RPC clears on cancel.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Runtime.InteropServices;

public class WeaponSimple_Bow : WeaponSimple
{
    /// <summary>
    /// Charge timer, advanced by Time.deltaTime only during phase 1 on the server; its Ratio
    /// becomes the synced pull ratio.
    /// </summary>
    public Timer pullingTriggerTimer = new Timer(0.8f);
    /// <summary>
    /// 0 = default;
    /// 1 = keyDown
    /// 2 = keyUp
    /// </summary>
    public int isPullingTriggerPhase = 0;
    public Sprite[] pullTriggerSprite = new Sprite[0];
    public Sprite[] pullLoopSprite = new Sprite[0];
    public Sprite[] pullReleaseSprite = new Sprite[0];
    public SpriteRenderer stringRenderer;

    private int currentPullLoopSpriteIndex = 0;
    private int currentPullReleaseSpriteIndex = 0;
    public Timer pullLoopingAnimationTimer = new Timer(0.05f);
    public Timer pullReleaseAnimationTimer = new Timer(0.05f);
    /// <summary>
    /// Written only on the server through NetworkpullTriggerRatio so Mirror sends changes to
    /// clients; clients only read it to choose sprites.
    /// </summary>
    [SyncVar]
    public float pullTriggerRatio = 0;

    public float NetworkpullTriggerRatio
    {
        get => pullTriggerRatio;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref pullTriggerRatio, 8uL, null);
    }

    private bool readyToReleaseAnimation = false;
    void Update()
    {
        if (isServer)
        {
            // While held, the owner's attack direction follows the client-side aim point every
            // frame, so a released shot uses the latest aim.
            if (isPullingTriggerPhase == 1)
            {
                Networkowner.NetworkattackDirection = (Vector2)Networkowner.aimedPositionClientside - (Vector2)Networkowner.transform.position;

                pullingTriggerTimer.AddTimer(Time.deltaTime);
            }
            else if (isPullingTriggerPhase == 2)
            {
                // Release is handled for a single frame: the swing is created only if the timer's
                // Update reports true, then the phase drops back to 0.
                if (pullingTriggerTimer.Update(Time.deltaTime))
                {
                    Networkowner.CreateBasicAttackSwing();
                }
                isPullingTriggerPhase = 0;
            }
            NetworkpullTriggerRatio = pullingTriggerTimer.Ratio;
        }
        if (isClient)
        {
            if (mainWeaponBody.weaponSpriteRenderer)
            {
                // At full draw the loop frames cycle one step per loop-timer tick, wrapping to 0;
                // with no loop frames, the last trigger frame is held.
                if (pullTriggerRatio >= 1)
                {
                    if (pullLoopSprite != null && pullLoopSprite.Length != 0)
                    {
                        if (pullLoopingAnimationTimer.Update(Time.deltaTime))
                        {
                            currentPullLoopSpriteIndex++;
                            if (currentPullLoopSpriteIndex >= pullLoopSprite.Length)
                            {
                                currentPullLoopSpriteIndex = 0;
                            }
                        }
                        mainWeaponBody.weaponSpriteRenderer.sprite = pullLoopSprite[currentPullLoopSpriteIndex];
                        stringRenderer.sprite = pullLoopSprite[currentPullLoopSpriteIndex];
                    }
                    else
                    {
                        int spriteIndex = pullTriggerSprite.Length - 1;
                        mainWeaponBody.weaponSpriteRenderer.sprite = pullTriggerSprite[spriteIndex];
                        stringRenderer.sprite = pullTriggerSprite[spriteIndex];
                    }
                }
                else if (pullTriggerRatio > 0)
                {

                    // Maps the ratio onto the trigger frames, e.g. 5 frames and ratio 0.6 gives
                    // RoundToInt(0.6 * 4) = RoundToInt(2.4) = frame 2.
                    int spriteIndex = Mathf.RoundToInt(pullTriggerRatio * (pullTriggerSprite.Length - 1));
                    mainWeaponBody.weaponSpriteRenderer.sprite = pullTriggerSprite[spriteIndex];
                    stringRenderer.sprite = pullTriggerSprite[spriteIndex];
                    // Mid-draw resets the loop and release animations so each starts from its
                    // first frame, and arms the release animation for when the ratio reaches 0.
                    if (pullLoopSprite != null && pullLoopSprite.Length != 0)
                    {
                        pullLoopingAnimationTimer.SetTimer(0);
                        currentPullLoopSpriteIndex = 0;
                    }
                    if (pullReleaseSprite != null && pullReleaseSprite.Length != 0)
                    {
                        pullReleaseAnimationTimer.SetTimer(0);
                        currentPullReleaseSpriteIndex = 0;

                        readyToReleaseAnimation = true;

                    }
                }
                else
                {
                    // With the ratio at 0, an armed release plays its frames once, then disarms
                    // and falls back to the rest frame, trigger frame 0.
                    if (readyToReleaseAnimation == true)
                    {
                        mainWeaponBody.weaponSpriteRenderer.sprite = pullReleaseSprite[currentPullReleaseSpriteIndex];
                        stringRenderer.sprite = pullReleaseSprite[currentPullReleaseSpriteIndex];
                        if (pullReleaseAnimationTimer.Update(Time.deltaTime))
                        {
                            currentPullReleaseSpriteIndex++;
                            if (currentPullReleaseSpriteIndex >= pullReleaseSprite.Length)
                            {
                                currentPullReleaseSpriteIndex = 0;
                                readyToReleaseAnimation = false;
                            }

                        }
                    }
                    else
                    {
                        mainWeaponBody.weaponSpriteRenderer.sprite = pullTriggerSprite[0];
                        stringRenderer.sprite = pullTriggerSprite[0];
                    }

                }
            }
        }
    }


    /// <summary>
    /// Zeroes the charge before the release phase is handled, and tells clients to drop any pending
    /// release or loop animation.
    /// </summary>
    public override void CancelWeaponAction()
    {
        base.CancelWeaponAction();
        isPullingTriggerPhase = 2;
        pullingTriggerTimer.SetTimer(0);
        RpcResetAnimationData();
    }

    /// <summary>
    /// Each press restarts the charge from zero and enters the held phase.
    /// </summary>
    public override void AttackButtonDown(int dashAttack)
    {
        base.AttackButtonDown(dashAttack);
        isPullingTriggerPhase = 1;
        pullingTriggerTimer.SetTimer(0);
    }
    /// <summary>
    /// Only sets the release phase; the swing decision happens in the next server Update.
    /// </summary>
    public override void AttackButtonUp()
    {
        base.AttackButtonUp();
        isPullingTriggerPhase = 2;
    }


    /// <summary>
    /// Runs on clients, clearing the local animation state that the synced ratio alone cannot
    /// reset.
    /// </summary>
    [ClientRpc]
    public void RpcResetAnimationData()
    {
        readyToReleaseAnimation = false;
        currentPullReleaseSpriteIndex = 0;
        pullLoopingAnimationTimer.SetTimer(0f);
        currentPullLoopSpriteIndex = 0;
        return;
    }
}

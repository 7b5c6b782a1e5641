/*
 * Steps a sprite sequence across several renderers on a timer, either looping or raising
 * OnAnimationEnd once at the end. It also sets how visible the effect is in multiplayer from
 * player options. Update advances one frame per timer tick, and SetEntryState rewinds to the first
 * sprite. SetTransparentOnMultiplayer picks alpha and material from the party-member or own FX
 * option chosen by ownerIndex.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public class SimpleAnimator2D_FX : MonoBehaviour
{
    public SpriteRenderer[] renderers = new SpriteRenderer[0];
    public Sprite[] sprites = new Sprite[0];
    public enum EAnimationType
    {
        Loop,
        Once
    }
    public EAnimationType animationType = EAnimationType.Loop;

    /// <summary>
    /// One frame per 0.05 s tick, which is 20 frames per second.
    /// </summary>
    public Timer animationTimer = new Timer(0.05f);
    private int currentIdx = 0;

    public Material defaultMaterial;

    public event Action OnAnimationEnd;

    /// <summary>
    /// Indexes sprites[0] directly, so it needs at least one sprite whenever renderers exist.
    /// </summary>
    public void SetEntryState()
    {
        currentIdx = 0;
        foreach (var r in renderers)
        {
            r.sprite = sprites[currentIdx];
        }
    }

    // Update is called once per frame
    public void Update()
    {
        if (animationTimer.Update(Time.deltaTime))
        {
            // In Once mode the index stays at Length after the end, so this check stops further
            // steps and OnAnimationEnd fires once. With 4 sprites the index goes from 3 to 4, the
            // event fires, and the Clamp access keeps showing sprite 3.
            if (currentIdx < sprites.Length)
            {
                currentIdx++;
                if(currentIdx >= sprites.Length)
                {
                    if(animationType == EAnimationType.Once)
                    {
                        OnAnimationEnd?.Invoke();
                    }
                    else if(animationType == EAnimationType.Loop)
                    {
                        currentIdx = 0;
                    }
                }
            }

            foreach (var r in renderers)
            {
                r.sprite = sprites.SafeRandomAccess(currentIdx, ArrayExtensions.ERandomAccessType.Clamp);
            }
        }
    }

    // 멀티플레이시 자신이 아닌 타인의 fx의 단계에 따라서 아예보이지 않게 하거나 투명하게 만듬.
    public void SetTransparentOnMultiplayer(bool isTransparent, int ownerIndex)
    {
        // This reset happens before the option check, so the options below can still override it.
        if(isTransparent == false)
        {
            foreach (var r in renderers)
            {
                r.sharedMaterial = defaultMaterial;
                r.color = new Color(1f, 1f, 1f, 1f);
            }
        }

        // Without options, the method stops here: a transparent request then leaves the renderers
        // as they were.
        if (OptionsBinding.Instance == null)
        {
            return;
        }

        // Any ownerIndex other than 0 or 1 leaves type at 0 and falls to the opaque default
        // branch. The defaults are 1 for party members and 0 for your own FX.
        int type = 0;

        // 파티원의 fx
        if (ownerIndex == 0)
        {
            type = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
        }
        // 자신의 fx.
        else if (ownerIndex == 1)
        {
            type = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
        }

        // Types 1, 2 and 3 give alpha 0.5, 0.15 and 0, and switch to the combat lit material when
        // CombatManager exists; otherwise the current material stays.
        if (type == 1)
        {
            foreach (var r in renderers)
            {
                if (CombatManager.Instance)
                {
                    r.sharedMaterial = CombatManager.Instance.spriteLitMaterial;
                }
                r.color = new Color(1f, 1f, 1f, 0.5f);
            }
        }
        else if (type == 2)
        {
            foreach (var r in renderers)
            {
                if (CombatManager.Instance)
                {
                    r.sharedMaterial = CombatManager.Instance.spriteLitMaterial;
                }
                r.color = new Color(1f, 1f, 1f, 0.15f);
            }
        }
        else if (type == 3)
        {
            foreach (var r in renderers)
            {
                if (CombatManager.Instance)
                {
                    r.sharedMaterial = CombatManager.Instance.spriteLitMaterial;
                }
                r.color = new Color(1f, 1f, 1f, 0.0f);
            }
        }
        else
        {
            // Any other option value restores the default material at full opacity.
            foreach (var r in renderers)
            {
                r.sharedMaterial = defaultMaterial;
                r.color = new Color(1f, 1f, 1f, 1f);
            }
        }

    }
}

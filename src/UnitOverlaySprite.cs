/*
 * Flashes a unit's overlay sprite when it is hit. SetDamaged swaps in the damaged material at 0.8
 * alpha. Once the 0.1 second damaged timer elapses, Update puts back the material captured in
 * Awake and sets the alpha to the attacking timer's ratio times 0.4.
 */
using Mirror;
using UnityEngine;

public class UnitOverlaySprite : MonoBehaviour
{
    public Material damagedMaterial;

    Material attackingMaterial;

    SpriteRenderer spriteRenderer;

    bool isDamaged;

    Timer damagedMaterialTimer = new Timer(0.1f);
    Timer attackingTimer = new Timer(0.5f);

    UnitAvatar unit;

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        // The shared material present at Awake is kept so that Update can restore it after each
        // damage flash.
        attackingMaterial = spriteRenderer.sharedMaterial;
    }

    void Update()
    {
        if (isDamaged)
        {
            if (damagedMaterialTimer.Update(Time.deltaTime))
            {
                spriteRenderer.sharedMaterial = attackingMaterial;
                spriteRenderer.color = new Color(1, 1, 1, attackingTimer.Ratio * 0.4f);
                isDamaged = false;
            }
        }
        else
        {
            if (unit)
            {
                // Both branches reset the attacking timer, so the alpha below depends only on the
                // ratio reported right after the reset.
                attackingTimer.SetTimer(0);
            }
            else
            {
                attackingTimer.SetTimer(0);
            }

            spriteRenderer.color = new Color(1, 1, 1, attackingTimer.Ratio * 0.4f);
        }
    }

    public void Initialize(UnitAvatar unit)
    {
        this.unit = unit;
    }

    public void SetAttackingMaterialColor()
    {
    }

    public void StopAttacking()
    {
    }


    public void SetDamaged()
    {
        if (isDamaged == false)
        {
            isDamaged = true;
            spriteRenderer.sharedMaterial = damagedMaterial;
            spriteRenderer.color = new Color(1, 1, 1, 0.8f);
        }

        // A second hit during a flash only restarts the timer, so the flash lasts longer and the
        // material is not set again.
        damagedMaterialTimer.SetTimer(0);
    }
}

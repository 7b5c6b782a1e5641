/*
 * After Connect, turns the bomb sprite clear when the target's shadow is inactive or its body
 * renderer is disabled or nearly transparent, and white otherwise.
 */
using UnityEngine;

public class C4BombVisual : MonoBehaviour
{
    private Timer updateTimer = new Timer(.05f);
    
    public SpriteRenderer spriteRenderer;
    
    private TopdownActorRenderingMetadata target;
    
    private void Update()
    {
        if (!updateTimer.Update(Time.deltaTime))
            return;
        
        if (!target || !target.bodyRenderer)
            return;
        
        if (target.Shadow && !target.Shadow.gameObject.activeSelf)
        {
            spriteRenderer.color = Color.clear;
            return;
        }

        if (!target.bodyRenderer.enabled)
        {
            spriteRenderer.color = Color.clear;
            return;
        }
        
        // Alpha of 0.1 or less counts as hidden, so a fading body hides the bomb before it fully
        // vanishes.
        if (target.bodyRenderer.color.a <= .1f)
        {
            spriteRenderer.color = Color.clear;
            return;
        }
        
        spriteRenderer.color = Color.white;
    }

    public void Connect(TopdownActorRenderingMetadata target)
    {
        this.target = target;
    }
}

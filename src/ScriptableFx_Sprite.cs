/*
 * Sprite effect for ScriptableFx that passes Play, Stop and transparency to its fade module and
 * speed to an optional speed module. The game object is destroyed whenever the fade module reports
 * a finished fade-out, so Stop ends in destruction unless another call interrupts the fade.
 */
using UnityEngine;

public class ScriptableFx_Sprite : ScriptableFx
{
    public ScriptableFxModule_FadeInAndOutSprite spriteModule;
    public ScriptableFxModule_SimpleAnimator2DSpeed speedModule;

    private void Awake()
    {
        spriteModule.OnFadeOutComplete += OnFadeOutComplete;
    }

    private void OnDestroy()
    {
        if (spriteModule)
        {
            spriteModule.OnFadeOutComplete -= OnFadeOutComplete;
        }
    }

    public override void Play()
    {
        spriteModule.Play();
    }

    public override void Stop()
    {
        spriteModule.Stop();
    }

    private void OnFadeOutComplete()
    {
        Destroy(gameObject);
    }

    public void SetSpeed(float speed)
    {
        if (speedModule)
        {
            speedModule.SetAnimationMultiplier(speed);
        }
    }

    protected override void SetTransparent(bool isTransparent, float alpha)
    {
        if (spriteModule)
        {
            spriteModule.SetTransparent(isTransparent, alpha);
        }
    }
}

using UnityEngine;

/// <summary>
/// A sprite effect kept in the scene and played again on each Activate (e.g. the identify flash):
/// the object shows, its animation starts over, and it hides again after lifeTime.
/// </summary>
public class UI_ReusableSpriteFX : MonoBehaviour
{
    public SimpleAnimator2D_UI spriteAnimator;
    public float lifeTime = 0.5f;

    private float timer;

    public void Activate()
    {
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        timer = lifeTime;
        if (spriteAnimator)
        {
            spriteAnimator.gameObject.SetActive(true);
            spriteAnimator.ResetAnimation();
        }
    }

    private void Update()
    {
        if (timer <= 0f)
        {
            return;
        }

        timer -= Time.unscaledDeltaTime;
        if (timer <= 0f)
        {
            gameObject.SetActive(false);
        }
    }
}

/*
 * Fades its sprites in from fully transparent while shrinking from double to normal scale over
 * half a second, since the timer rises at twice real time and stops at 1.
 */
using UnityEngine;

public class LibraryGuardCrosshair : MonoBehaviour
{
    public SpriteRenderer[] renderers = new SpriteRenderer[0];
    float timer;

    void Start()
    {
        foreach(SpriteRenderer renderer in renderers)
        {
            renderer.color = new Color(1f, 1f, 1f, 0f);
        }
    }

    void Update()
    {
        timer += Time.deltaTime * 2f;
        if(timer > 1f)
        {
            timer = 1f;
        }

        foreach(SpriteRenderer renderer in renderers)
        {
            renderer.color = new Color(1f, 1f, 1f, timer);
        }

        transform.localScale = Vector3.one * Mathf.Lerp(2f, 1f, timer);
    }
}

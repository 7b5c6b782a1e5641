using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A scroll view that scrolls its content by itself (text too long for its box): it waits at the
/// top, moves down at a steady speed, waits at the bottom and starts again from the top, until
/// stopped.
/// </summary>
public class AutoScrollRect : ScrollRect
{
    [Header("Auto Scroll")]
    [Tooltip("초당 스크롤 거리 (콘텐츠 단위).")]
    public float scrollSpeed = 20f;
    public float waitAtTop = 1.5f;
    public float waitAtBottom = 1.5f;

    public bool IsAutoScrolling { get; private set; }

    private float waitTimer;
    private bool waitingAtBottom;

    /// <summary>
    /// resetPosition puts the view back at the top first.
    /// </summary>
    public void StartAutoScroll(bool resetPosition)
    {
        if (resetPosition)
        {
            verticalNormalizedPosition = 1f;
        }

        IsAutoScrolling = true;
        waitingAtBottom = false;
        waitTimer = waitAtTop;
    }

    public void StopAutoScroll(bool resetPosition)
    {
        IsAutoScrolling = false;
        if (resetPosition)
        {
            verticalNormalizedPosition = 1f;
        }
    }

    private void Update()
    {
        if (!IsAutoScrolling || !content)
        {
            return;
        }

        // Unscaled, so the text still scrolls in paused menus.
        if (waitTimer > 0f)
        {
            waitTimer -= Time.unscaledDeltaTime;
            if (waitTimer <= 0f && waitingAtBottom)
            {
                waitingAtBottom = false;
                verticalNormalizedPosition = 1f;
                waitTimer = waitAtTop;
            }
            return;
        }

        RectTransform view = viewport ? viewport : transform as RectTransform;
        float overflow = content.rect.height - (view ? view.rect.height : 0f);
        if (overflow <= 0f)
        {
            // Everything fits: nothing to scroll.
            return;
        }

        float position = verticalNormalizedPosition - scrollSpeed * Time.unscaledDeltaTime / overflow;
        if (position <= 0f)
        {
            position = 0f;
            waitingAtBottom = true;
            waitTimer = waitAtBottom;
        }

        verticalNormalizedPosition = position;
    }
}

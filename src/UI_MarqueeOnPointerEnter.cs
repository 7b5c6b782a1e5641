/*
 * Scrolls a text element sideways back and forth while the pointer is over it, but only when the
 * element is wider than its parent. Pointer enter calls ShouldMarquee to compare the two widths
 * and then starts MarqueeCoroutine. Pointer exit stops the coroutine and leaves the content where
 * it is. Each pass of the coroutine moves the content to one end, pauses, and flips direction. The
 * speed is derived from how far the content overflows its parent.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MarqueeOnPointerEnter : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// 스크롤될 UI (예: 텍스트 오브젝트의 RectTransform)
    /// </summary>
    public RectTransform content;

    /// <summary>
    /// 스크롤 멈칫 시간
    /// </summary>
    [SerializeField]
    float pauseDuration = 0.5f;

    [SerializeField]
    float minScrollDuration = 1f;
    [SerializeField]
    float maxScrollDuration = 3f;

    /// <summary>
    /// 스크롤 방향: 1이면 우측에서 좌측으로, -1이면 좌측에서 우측으로
    /// </summary>
    int direction = 1;

    /// <summary>
    /// Set in Awake and set again by ShouldMarquee and by every coroutine pass, so a change of
    /// parent is picked up before widths are measured.
    /// </summary>
    RectTransform parentRect;

    Coroutine marqueeCoroutine;
    /// <summary>
    /// Checked by the coroutine's outer loop, its per-frame animation loop and its end-of-leg
    /// pause. Clearing it ends motion even before StopCoroutine runs.
    /// </summary>
    bool isScrolling = false;

    void Awake()
    {
        // content의 부모를 참조
        if (content != null && content.parent != null)
        {
            parentRect = content.parent as RectTransform;
        }
    }

    void OnEnable()
    {
        // 오브젝트 활성화 시 위치 초기화
        if (content != null && parentRect != null)
        {
            // Only x returns to the start; y is kept. direction is not reset, so after
            // re-enabling, the first leg may head toward either end.
            content.anchoredPosition = new Vector2(0, content.anchoredPosition.y);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (ShouldMarquee())
        {
            StartMarquee();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        StopMarquee();
    }

    bool ShouldMarquee()
    {
        if (content == null)
        {
            return false;
        }

        if (content.parent == null)
        {
            return false;
        }

        parentRect = content.parent as RectTransform;
        if (parentRect == null)
        {
            return false;
        }

        // The layout's preferred width is the content's full natural width, even when the rect is
        // narrower. A result of 0, meaning no layout source, falls back to the rect's own width.
        float contentWidth = LayoutUtility.GetPreferredWidth(content);
        if (contentWidth == 0)
        {
            contentWidth = content.rect.width;
        }

        float parentWidth = parentRect.rect.width;

        return contentWidth > parentWidth;
    }

    void StartMarquee()
    {
        // Any running marquee is stopped first, so two coroutines never drive the same content at
        // once.
        if (marqueeCoroutine != null)
            StopCoroutine(marqueeCoroutine);
        isScrolling = true;
        marqueeCoroutine = StartCoroutine(MarqueeCoroutine());
    }

    void StopMarquee()
    {
        isScrolling = false;
        if (marqueeCoroutine != null)
        {
            StopCoroutine(marqueeCoroutine);
            marqueeCoroutine = null;
        }
    }

    IEnumerator MarqueeCoroutine()
    {
        while (isScrolling)
        {
            // Width is measured again on every leg, so text that changes while hovered gets a new
            // scroll range. A missing parent ends the coroutine without resetting the position.
            if (content == null || content.parent == null)
                yield break;

            parentRect = content.parent as RectTransform;
            if (parentRect == null)
                yield break;

            // 전체 텍스트 길이 계산
            float contentWidth = LayoutUtility.GetPreferredWidth(content);
            if (contentWidth == 0)
            {
                contentWidth = content.rect.width;
            }

            float parentWidth = parentRect.rect.width;
            float scrollAmount = contentWidth - parentWidth;

            // 스크롤 필요 없으면 종료
            if (scrollAmount <= 0)
                yield break;

            float currentX = content.anchoredPosition.x;

            // 목표 위치 계산
            float targetX = direction > 0 ? -scrollAmount : 0f;

            // 현재 위치와 목표 위치의 거리 계산
            float distance = Mathf.Abs(targetX - currentX);

            // 거리가 0에 가깝다면 스크롤 생략
            if (distance < 0.1f)
            {
                // 방향만 전환하고 잠시 대기
                direction *= -1;
                // The content already sits at this end, for example after a hover that ended at
                // the target. Only the direction flips, so the next pass heads for the other end.
                yield return new WaitForSeconds(pauseDuration);
                continue;
            }

            // 동적 스크롤 지속 시간 계산 (텍스트 길이에 비례)
            float dynamicScrollDuration = Mathf.Lerp(maxScrollDuration, minScrollDuration, Mathf.Clamp01(scrollAmount / (parentWidth * 2f)));
            // The overflow ratio is scrollAmount / (2 × parentWidth). A small overflow takes
            // nearly maxScrollDuration and a large one approaches minScrollDuration. For example,
            // parent 200 and overflow 300 give a ratio of 0.75, so Lerp(3, 1, 0.75) = 1.5 s.
            dynamicScrollDuration = Mathf.Clamp(dynamicScrollDuration, minScrollDuration, maxScrollDuration);


            // 조정된 스크롤 지속 시간 (거리 비례)
            float adjustedScrollDuration = dynamicScrollDuration * (distance / scrollAmount);

            // 스크롤 시간 추적
            float elapsedTime = 0f;
            // The leg's time is scaled by the fraction of the range still left. A hover that
            // stopped at x = -150 of a 300 range needs 1.5 × 150/300 = 0.75 s to reach -300.
            float startX = currentX;

            // 스크롤 애니메이션
            while (isScrolling && elapsedTime < adjustedScrollDuration)
            {
                elapsedTime += Time.deltaTime;
                // Clamp01 keeps the last frame from overshooting the target when deltaTime jumps
                // past the duration.
                float t = Mathf.Clamp01(elapsedTime / adjustedScrollDuration);
                currentX = Mathf.Lerp(startX, targetX, t);
                content.anchoredPosition = new Vector2(currentX, content.anchoredPosition.y);
                yield return null;
            }

            // 스크롤이 중단되지 않았다면 정확한 위치 설정
            if (isScrolling)
            {
                // Lands exactly on targetX, since the per-frame lerp can stop a fraction short of
                // it.
                content.anchoredPosition = new Vector2(targetX, content.anchoredPosition.y);
            }

            // 일시정지
            if (isScrolling)
                yield return new WaitForSeconds(pauseDuration);

            // 방향 전환
            direction *= -1;
        }
    }

}

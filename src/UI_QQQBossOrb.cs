/*
 * Mirrors a world-space orb SpriteRenderer as a UI Image. Each frame while both an orb and the
 * game camera exist, the image fades in, the orb's world position is projected into the parent
 * rect's local space, and the orb's sprite is copied whenever it changes. Until SetOrb assigns an
 * orb, or after that orb is gone, the element is parked far off-screen at -9999.
 * SetSyncPosition(false) freezes the element where it is while the fade and sprite copying
 * continue.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_QQQBossOrb : MonoBehaviour
{
    public Timer fadeInTimer = new Timer(0.5f);
    public Image orbImage;
    private SpriteRenderer orb;
    private float fadeInSpeed = 1f;
    private RectTransform _rectTransform;
    /// <summary>
    /// Cached lazily so that Awake can use it before any other setup.
    /// </summary>
    private RectTransform rectTransform
    {
        get
        {
            if(!_rectTransform)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            return _rectTransform;
        }
    }

    private bool syncPosition = true;

    private RectTransform parentRect;
    private Canvas rootCanvas;
    private void Awake()
    {
        // The parent rect is the space that screen points are converted into. The fallback
        // GetComponentInParent also searches this object itself.
        parentRect = rectTransform.parent as RectTransform ?? GetComponentInParent<RectTransform>();
        Canvas parentCanvas = GetComponentInParent<Canvas>();
        rootCanvas = parentCanvas ? parentCanvas.rootCanvas : null;
    }

    private void Update()
    {
        if (orb && GameCamera.Instance)
        {
            // fadeInSpeed scales time, so the 0.5 s timer at speed 2 reaches full alpha after 0.25
            // s.
            fadeInTimer.Update(Time.deltaTime * fadeInSpeed);

            Color imageColor = orbImage.color;
            imageColor.a = fadeInTimer.Ratio;
            orbImage.color = imageColor;

            UpdateOrbPosition();
            UpdateOrbSprite();
        }
        else
        {
            rectTransform.anchoredPosition = new Vector2(-9999f, -9999f);
        }
    }

    private void UpdateOrbPosition()
    {
        if (!syncPosition)
            return;

        Vector3 screenPos = GameCamera.Instance.Camera.WorldToScreenPoint(orb.transform.position);
        // Overlay canvases need a null camera for ScreenPointToLocalPointInRectangle, and other
        // render modes need the canvas's own camera.
        Camera uiCamera = (rootCanvas && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? rootCanvas.worldCamera : null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPos, uiCamera, out Vector2 localPos))
            rectTransform.localPosition = new Vector3(localPos.x, localPos.y, 0f);
    }

    public void SetSyncPosition(bool syncPosition)
    {
        this.syncPosition = syncPosition;
    }

    public void SetOrb(SpriteRenderer orb, float fadeInSpeed)
    {
        this.orb = orb;
        this.fadeInSpeed = fadeInSpeed;
        UpdateOrbSprite();
        // The alpha starts at 0 so that Update fades the image in from transparent.
        orbImage.color = new Color(1f, 1f, 1f, 0f);
    }

    private void UpdateOrbSprite()
    {
        if (!orb)
            return;

        Sprite sprite = orb.sprite;
        // Unchanged sprites skip the resize and pivot work.
        if (sprite == orbImage.sprite)
            return;

        orbImage.sprite = sprite;
        if (sprite)
        {
            orbImage.rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
            // Unity gives the sprite pivot in pixels, so dividing by the rect size normalizes it;
            // a 64×32 sprite pivoted at (32, 8) becomes (0.5, 0.25).
            orbImage.rectTransform.pivot = sprite.pivot / sprite.rect.size;
        }
        else
        {
            orbImage.rectTransform.sizeDelta = Vector2.zero;
        }
    }
}

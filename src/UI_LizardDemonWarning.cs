using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Warning of an "out of the safe circle" attack: the whole arena box is marked except a safe
/// circle around the warning's position. Made by its boss (not pooled); after the fade time it
/// fades away and destroys itself.
/// </summary>
public class UI_LizardDemonWarning : MonoBehaviour
{
    [Tooltip("경기장 전체를 덮는 상자")]
    public Image boxImage;
    [Tooltip("안전 원")]
    public Image circleImage;
    public CanvasGroup canvasGroup;
    public float fadeOutSpeed = 4f;

    private Timer timer = new Timer(1f);
    private bool fadingOut;

    public Vector2 BoxPosition { get; private set; }
    public int CircleSize { get; private set; }

    private void Update()
    {
        if (!fadingOut)
        {
            fadingOut = timer.Update(Time.deltaTime);
            return;
        }

        if (canvasGroup)
        {
            canvasGroup.alpha -= Time.deltaTime * fadeOutSpeed;
            if (canvasGroup.alpha > 0f) return;
        }
        Despawn();
    }

    public void SetFadeTime(float time)
    {
        timer.time = Mathf.Max(0f, time);
        timer.SetTimer(0f);
        fadingOut = false;
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
    }

    public void SetColor(Color color)
    {
        if (boxImage)
        {
            boxImage.color = color;
        }
        if (circleImage)
        {
            circleImage.color = color;
        }
    }

    /// <summary>
    /// Places the arena box, as an offset in world units from the warning's position.
    /// </summary>
    public void SetBoxPosition(Vector2 offset)
    {
        BoxPosition = offset;
        if (boxImage)
        {
            boxImage.rectTransform.anchoredPosition = offset * AOEWarningFactory.PixelsPerUnit;
        }
    }

    /// <summary>
    /// Diameter of the safe circle in pixels (16 a unit).
    /// </summary>
    public void SetCircleSize(int size)
    {
        CircleSize = size;
        if (circleImage)
        {
            circleImage.rectTransform.sizeDelta = new Vector2(size, size * 0.5f);
        }
    }

    public void Despawn()
    {
        Destroy(gameObject);
    }
}

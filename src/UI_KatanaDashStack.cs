/*
 * Lights the first N pip images of a row, with N clamped to at least zero, and hides the whole row
 * at zero when hideWhenEmpty is set. Awake starts the row empty.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Row of stack pips under the player: the first StackCount pips are lit.
/// </summary>
public class UI_KatanaDashStack : MonoBehaviour
{
    public Image[] stackImages = new Image[0];
    public Sprite filledSprite;
    public Sprite emptySprite;
    [Tooltip("스택이 0이면 전체를 숨긴다.")]
    public bool hideWhenEmpty = true;
    public CanvasGroup canvasGroup;

    public int StackCount { get; private set; }

    void Awake()
    {
        SetStackCount(0);
    }

    public void SetStackCount(int count)
    {
        StackCount = Mathf.Max(0, count);

        for (int i = 0; i < stackImages.Length; i++)
        {
            Image pip = stackImages[i];
            if (!pip) continue;

            bool filled = i < StackCount;
            // With both sprites set, every pip stays visible and only swaps its sprite; otherwise
            // unlit pips are simply disabled. For example, a count of 2 with 4 pips lights pips 0
            // and 1.
            if (filledSprite && emptySprite)
            {
                pip.sprite = filled ? filledSprite : emptySprite;
                pip.enabled = true;
            }
            else
            {
                pip.enabled = filled;
            }
        }

        if (canvasGroup)
        {
            canvasGroup.alpha = hideWhenEmpty && StackCount == 0 ? 0f : 1f;
        }
    }
}

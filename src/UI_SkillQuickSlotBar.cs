/*
 * Keeps the skill quick slot bar's visible state in step with calls from outside. SetCastMode and
 * SetQuickSlotIdx both decide whether the selection frame shows: it needs cast mode and a valid
 * selected slot, and each method rechecks the value the other one stored. Click sets a slot's
 * flash image to full alpha, and Update fades every flash back to zero on unscaled time, so
 * flashes still fade when the time scale is zero. ShowAllSkillSlot turns the empty-slot objects on
 * or off. The properties keep the last requested values even when the matching objects are
 * unassigned.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The quick slot bar of skills: shows the cast mode, the selected slot, a flash on the slot that
/// was cast, and every slot (empty ones too) while a skill icon is dragged onto it.
/// </summary>
public class UI_SkillQuickSlotBar : UIBase
{
    [Header("Slots")]
    public RectTransform[] slots = new RectTransform[0];
    [Tooltip("빈 슬롯은 드래그 중에만 보인다.")]
    public GameObject[] emptySlotObjects = new GameObject[0];
    public Image[] slotFlashImages = new Image[0];
    public float flashFadeSpeed = 4f;

    [Header("Selection")]
    public RectTransform selectionFrame;

    [Header("Cast Mode")]
    public GameObject castModeObject;
    public CanvasGroup castModeCanvasGroup;

    public bool IsCastMode { get; private set; }
    public int SelectedIdx { get; private set; } = -1;
    public int LastClickedIdx { get; private set; } = -1;
    public bool IsShowingAllSlots { get; private set; }

    private void Update()
    {
        foreach (Image flash in slotFlashImages)
        {
            if (flash && flash.color.a > 0f)
            {
                Color color = flash.color;
                // MoveTowards never goes below 0; with flashFadeSpeed 4, a flash at alpha 1 fades
                // out in 0.25 s.
                color.a = Mathf.MoveTowards(color.a, 0f, Time.unscaledDeltaTime * flashFadeSpeed);
                flash.color = color;
            }
        }
    }

    public void SetCastMode(bool enable)
    {
        IsCastMode = enable;
        if (castModeObject)
        {
            castModeObject.SetActive(enable);
        }
        if (castModeCanvasGroup)
        {
            castModeCanvasGroup.alpha = enable ? 1f : 0f;
        }
        if (selectionFrame)
        {
            // SelectedIdx starts at -1, so turning cast mode on before any slot is selected keeps
            // the frame hidden.
            selectionFrame.gameObject.SetActive(enable && SelectedIdx >= 0);
        }
    }

    /// <summary>
    /// Flashes the slot that was just cast.
    /// </summary>
    public void Click(int idx)
    {
        // The index is recorded even when it is negative, out of range or has no flash image.
        LastClickedIdx = idx;
        if (idx >= 0 && idx < slotFlashImages.Length && slotFlashImages[idx])
        {
            Color color = slotFlashImages[idx].color;
            color.a = 1f;
            slotFlashImages[idx].color = color;
        }
    }

    public void SetQuickSlotIdx(int idx)
    {
        SelectedIdx = idx;
        if (!selectionFrame) return;

        // Unity's object truth test also rejects an unassigned or destroyed slot entry.
        bool valid = idx >= 0 && idx < slots.Length && slots[idx];
        // A valid slot outside cast mode still gets the frame moved under it below, so the frame
        // is already in place when SetCastMode shows it.
        selectionFrame.gameObject.SetActive(valid && IsCastMode);
        if (valid)
        {
            // Passing false keeps the frame's local layout; the zero anchored position then puts
            // it on the slot's anchor.
            selectionFrame.SetParent(slots[idx], false);
            selectionFrame.anchoredPosition = Vector2.zero;
        }
    }

    public void ShowAllSkillSlot(bool show)
    {
        IsShowingAllSlots = show;
        foreach (GameObject empty in emptySlotObjects)
        {
            if (empty) empty.SetActive(show);
        }
    }
}

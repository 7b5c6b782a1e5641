/*
 * Shows a colored shadow sprite under an actor for hover, flash and selection, ranked by
 * EActivateType. A call is ignored while a state of equal or higher rank named in its check holds.
 * Select and Deselect always act, flash is blocked only by Select, and hover is blocked by Flash
 * and Select. A flash fades its alpha by unscaled time each frame and turns itself off once alpha
 * reaches zero.
 */
using System.Linq;
using UnityEngine;

public class SelectionShadow : MonoBehaviour
{
    public SpriteRenderer SpriteRenderer { get; private set; }
    public Sprite shadow16;
    public Sprite shadow32;

    enum EActivateType {
        None = 0,
        MouseEnter = 1,
        Flash = 2,
        Select = 3,
    }

    EActivateType activateType;

    private void Awake()
    {
        SpriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void Update()
    {
        if (activateType == EActivateType.Flash) {
            Color c = SpriteRenderer.color;
            // Example: starting from alpha 1, a flash lasts about one second of unscaled time. The
            // faded color is stored even after TurnOffFlash, but the next activation sets a fresh
            // color through SetColor.
            c.a -= GameTimeManager.UnscaledDeltaTime;
            if (c.a <= 0) {
                TurnOffFlash();
            }
            SpriteRenderer.color = c;
        }
    }

    public void Initialize(TopdownActorRenderingMetadata actor) {
            // Uses the same 0.625 width cutoff as Shadow uses between its 16 and 32 sprites.
            if (actor.size.x <= 0.625f) 
            SpriteRenderer.sprite = shadow16;
            else
            SpriteRenderer.sprite = shadow32;
    }

    public void Select(Color color) {
        activateType = EActivateType.Select;
        if (!this.gameObject.activeSelf) this.gameObject.SetActive(true);
        SetColor(color);
    }

    public void Deselect() {
        if (this.gameObject.activeSelf) this.gameObject.SetActive(false);
        activateType = EActivateType.None;
    }

    public void TurnOnFlash(Color color) {
        // The >= checks rely on the enum's numbers, so reordering its members changes which states
        // block which.
        if (activateType >= EActivateType.Select) return;
        activateType = EActivateType.Flash;
        if (!this.gameObject.activeSelf) this.gameObject.SetActive(true);
        SetColor(color);
    }

    public void TurnOffFlash() {
        if (activateType >= EActivateType.Select) return;
        if (this.gameObject.activeSelf) this.gameObject.SetActive(false);
        activateType = EActivateType.None;
    }

    public void MouseEnter(Color color) {
        if (activateType >= EActivateType.Flash) return;
        activateType = EActivateType.MouseEnter;
        if (!this.gameObject.activeSelf) this.gameObject.SetActive(true);
        SetColor(color);
    }

    public void MouseExit() {
        if (activateType >= EActivateType.Flash) return;
        if (this.gameObject.activeSelf) this.gameObject.SetActive(false);
        activateType = EActivateType.None;
    }

    void SetColor(Color color) {
        SpriteRenderer.color = color;
    }
}

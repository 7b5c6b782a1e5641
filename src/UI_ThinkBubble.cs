/*
 * Shows a floating thought bubble that fades in while open, fades out after Close and then
 * deactivates itself. The four-argument Open sets the owner to follow, the text, a height offset
 * and an optional lifetime; Update closes the bubble when that timer fires, and LateUpdate eases
 * it toward the owner. SetRoot must be called before an Open with nonzero height, since the offset
 * is scaled by root.PPU.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_ThinkBubble : MonoBehaviour, IUIBase
{
    public RectTransform talkboxRoot;
    public TextMeshProUGUI talkingText;

    public Transform owner;

    private readonly Timer disableTimer = new();

    private bool canBeDisabledByTime;

	public bool IsOpened { get; private set; }
	public bool CanBeSearchedByTypeHash => true;

    private float alpha;
    UIRoot root;
    CanvasGroup canvasGroup;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    void Update()
    {
        if (IsOpened)
        {
            // Fading in takes about 0.83 seconds (1 / 1.2); fading out below takes about 0.59
            // seconds (1 / 1.7).
            alpha += Time.deltaTime * 1.2f;
            if(alpha > 1)
            {
                alpha = 1;
            }
        }
        else
        {
            alpha -= Time.deltaTime * 1.7f;
            if(alpha < 0)
            {
                alpha = 0;
                // Deactivating stops Update, so this runs once per close; clearing the owner stops
                // LateUpdate from following.
                gameObject.SetActive(false);

                owner = null;
            }
        }
        canvasGroup.alpha = alpha;

        if (canBeDisabledByTime)
        {
            if (disableTimer.Update(Time.deltaTime))
            {
                Close();
            }
        }
    }

    void LateUpdate()
    {
        if (owner)
        {
            Vector3 dif = owner.position - transform.position;
            // Each frame closes deltaTime * 5 of the gap, about 8% at 60 fps, giving a smoothed
            // follow rather than a snap.
            transform.position += dif * Time.deltaTime * 5.0f;
        }
    }

    public void Open()
    {
        if (!IsOpened)
        {
            gameObject.SetActive(true);
            alpha = 0;
            canvasGroup.alpha = alpha;
            IsOpened = true;
        }
        disableTimer.SetTimer(0);
    }
    public void Open(Transform owner, float height, string think, float time)
    {
        this.owner = owner;

        if(!IsOpened && owner)
        {
            // A newly opened bubble starts on its owner instead of sliding in from where it was
            // last left.
            transform.position = owner.position;
        }

        if (Mathf.Abs(height) > float.Epsilon)
        {
            talkboxRoot.transform.localPosition = new Vector3(0, height * root.PPU, 0);
        }
        else
        {
            talkboxRoot.transform.localPosition = new Vector3(0,0,0);
        }

        talkingText.text = think;

        disableTimer.time = time;
        if (time > 0)
        {
            // A time of zero or less keeps the bubble open until Close is called.
            canBeDisabledByTime = true;
        }
        else
        {
            canBeDisabledByTime = false;
        }

        Open();
    }
    public void Close()
    {
        IsOpened = false;
    }
    public void SetRoot(UIRoot parent)
    {
        root = parent;
    }
}

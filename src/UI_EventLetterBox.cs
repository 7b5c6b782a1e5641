/*
 * Animates cinematic letterbox bars. Open resets the bars to zero height and transparent, then
 * Update grows them to full height while fading in. Close only clears IsOpened, after which Update
 * fades the group out and deactivates the object.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_EventLetterBox : MonoBehaviour, IUIBase
{
    public bool IsOpened { get; private set; }
    public CanvasGroup canvasGroup;
    public Image topImage;
    public Image bottomImage;
    
    private float height;
    
    public bool CanBeSearchedByTypeHash => true;
    
    private void Update()
    {
        if (!IsOpened)
        {
            float a = canvasGroup.alpha;
            // Fades out at 3 alpha per second, so a full fade takes about 0.33 s before the object
            // switches itself off.
            a -= Time.deltaTime * 3f;
            canvasGroup.alpha = a;
            if (a <= 0f)
            {
                gameObject.SetActive(false);
                return;
            }
        }
        else
        {
            canvasGroup.alpha += Time.deltaTime * 2f;
            // Bars grow 60 units per second up to 35, which takes about 0.58 s.
            height += Time.deltaTime * 60f;
            if (height > 35f)
            {
                height = 35f;
            }
            topImage.rectTransform.sizeDelta = new Vector2(topImage.rectTransform.sizeDelta.x, height);
            bottomImage.rectTransform.sizeDelta = new Vector2(topImage.rectTransform.sizeDelta.x, height);
        }
    }

    public void SetRoot(UIRoot parent)
    {
    }
        
    public void Open()
    {
        // Re-opening while already open is ignored. Opening during a fade-out restarts from zero
        // height and alpha.
        if (!IsOpened)
        {
            IsOpened = true;
            gameObject.SetActive(true);
            canvasGroup.alpha = 0f;
            height = 0f;
            topImage.rectTransform.sizeDelta = new Vector2(topImage.rectTransform.sizeDelta.x, 0f);
            bottomImage.rectTransform.sizeDelta = new Vector2(topImage.rectTransform.sizeDelta.x, 0f);
        }
    }

    public void Close()
    {
        if (IsOpened)
        {
            IsOpened = false;
        }
    }
}

/*
 * Shows a stat category name as a popup that fades in, holds and fades out before closing itself.
 * OnOpened sets alpha to 0 and the state to waiting. Update waits until UIManager has no control
 * stack, plays the sound, then steps through fade-in, hold and fade-out driven by the timers. The
 * chosen category is kept so the text can be rebuilt when the language changes.
 */
using TMPro;
using UnityEngine;

public class UI_NewStatCategory : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// This timer drives the fade-in and is used again at triple rate for the fade-out.
    /// </summary>
    private Timer fadeInTimer = new Timer(0.44f);

    private Timer waitingTimer = new Timer(5.5f);

    public CanvasGroup canvasGroup;

    public TextMeshProUGUI nameText;

    public LocalizedString categoryName_DarkCloud = new LocalizedString("UI_StatsCategory_DarkCloud");

    public LocalizedString categoryName_FlameGround = new LocalizedString("UI_StatsCategory_FlameGround");

    /// <summary>
    /// -1 waits for the control stack to clear, 0 fades in, 1 holds at full alpha, 2 fades out and
    /// then closes.
    /// </summary>
    private int fadeState;

    /// <summary>
    /// Kept so that OnLanguageChanged can run SetCategory again with the same key.
    /// </summary>
    private string currentCategory = "";

    public UnitAvatar avatar;

    public FMODUnity.StudioEventEmitter soundEvent;

    private void OnEnable()
    {
        // Subscribing in OnEnable and unsubscribing in OnDisable keeps the handler from firing on
        // a disabled popup.
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    private void Update()
    {
        if (fadeState == -1)
        {
            // The popup stays at alpha 0 while UIManager has a control stack. It returns on the
            // switch, so the fade starts on the next frame.
            if (UIManager.Instance && UIManager.Instance.CurrentControlStack == null)
            {
                if (soundEvent)
                    soundEvent.Play();

                fadeState = 0;
                return;
            }
        }
        else if (fadeState == 0)
        {
            if (fadeInTimer.Update(Time.deltaTime))
            {
                fadeState = 1;
                canvasGroup.alpha = 1f;
            }
            else
                canvasGroup.alpha = fadeInTimer.Ratio;
        }
        else if (fadeState == 1)
        {
            if (waitingTimer.Update(Time.deltaTime))
                fadeState = 2;

            canvasGroup.alpha = 1f;
        }
        else if (fadeState == 2)
        {
            // Passing deltaTime times 3 makes the same timer count three times as fast, and alpha
            // falls as 1 minus its ratio.
            if (fadeInTimer.Update(Time.deltaTime * 3f))
            {
                canvasGroup.alpha = 0f;
                Close();
            }
            else
                canvasGroup.alpha = 1f - fadeInTimer.Ratio;
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Both timers are reset so that every open restarts the full sequence from the waiting
        // state.
        fadeInTimer.SetTimer(0f);
        waitingTimer.SetTimer(0f);
        fadeState = -1;
        canvasGroup.alpha = 0f;
    }

    public override void OnClosed()
    {
        base.OnClosed();
    }

    public void Connect(GameObject playerObject)
    {
        avatar = playerObject.GetComponent<UnitAvatar>();
    }

    public void Disconnect()
    {
        avatar = null;
    }

    /// <summary>
    /// Only the exact keys DARKCLOUD and FLAMEGROUND have localized names. Any other key, including
    /// an empty one, blanks the text.
    /// </summary>
    public void SetCategory(string categoryName)
    {
        currentCategory = categoryName;
        switch (categoryName)
        {
            case "DARKCLOUD":
                nameText.text = categoryName_DarkCloud.ToString();
                break;
            case "FLAMEGROUND":
                nameText.text = categoryName_FlameGround.ToString();
                break;
            default:
                nameText.text = "";
                break;
        }
    }

    /// <summary>
    /// Closes first if already open, so the following Open runs OnOpened again and restarts the
    /// fade for the new category.
    /// </summary>
    private void HandleNewCategoryAcquired(string categoryName)
    {
        if (IsOpened)
            Close();

        SetCategory(categoryName);
        Open();
    }

    private void OnLanguageChanged(string cultureAndLanguage)
    {
        SetCategory(currentCategory);
    }
}

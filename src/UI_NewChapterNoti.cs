/*
 * Shows a chapter-name banner when the connected player's local data reports a chapter change.
 * Update runs a phase machine: phase 1 fades the text in and waits on openWaitTimer, and phase 2
 * shows and fades in the background and waits on closeWaitTimer. Phase 3 then fades both out and
 * deactivates the object. While a UI control stack exists, the banner is hidden and paused.
 * Disconnect assumes Connect has already stored the data component.
 */
using TMPro;
using UnityEngine;

public class UI_NewChapterNoti : MonoBehaviour, IUIBase, IUIPlayerSettable
{
    /// <summary>
    /// Open restarts both timers, and Update advances each one only during its own phase.
    /// </summary>
    public Timer openWaitTimer = new Timer(4f);
    public Timer closeWaitTimer = new Timer(4f);
    /// <summary>
    /// Phase 0 is idle; Close moves a showing banner to the closing phase.
    /// </summary>
    int openedPhase = 0; // 1. opened phase(alpha to 1, wait) 2. background phase(bg alpha to 1, wait) 3. closing phase(alpha to 0)
    /// <summary>
    /// These alphas are applied to canvasGroup and bg at the end of every Update that is not
    /// paused.
    /// </summary>
    float openedAlpha = 0f;
    float bgAlpha = 0f;
    public CanvasGroup bg;
    public Animator2D_UI bgAnimator;
    public CanvasGroup canvasGroup;
    public bool IsOpened => openedPhase > 0;
    public bool CanBeSearchedByTypeHash => true;

    PlayerLocalDataStorage playerLocalDataStorage;
    public TextMeshProUGUI chapterNameText;
    int chapter;

    public LocalizedString prologueName = new LocalizedString("Chapter_0");
    public LocalizedString chapter1Name = new LocalizedString("Chapter_1");
    public LocalizedString chapter2Name = new LocalizedString("Chapter_2");
    public LocalizedString chapter3Name = new LocalizedString("Chapter_3");
    public LocalizedString chapter4Name = new LocalizedString("Chapter_4");
    public LocalizedString chapter5Name = new LocalizedString("Chapter_5");
    public LocalizedString chapter6Name = new LocalizedString("Chapter_6");
    
    private void Update()
    {
        // Returning here freezes the phases and timers, so the banner resumes where it stopped
        // once the stack clears. Only the text group is hidden; bg keeps its last alpha.
        if (UIManager.Instance && UIManager.Instance.CurrentControlStack != null)
        {
            canvasGroup.alpha = 0f;
            return;
        }
        
        if (openedPhase == 1)
        {
            // The text fades in at 1 per second and is fully visible after one second, while the
            // wait timer runs alongside.
            openedAlpha += Time.deltaTime;
            if (openedAlpha >= 1f)
            {
                openedAlpha = 1f;
            }
            if (openWaitTimer.Update(Time.deltaTime))
            {
                bgAnimator.gameObject.SetActive(true);
                openedPhase = 2;
            }
        }
        else if(openedPhase == 2)
        {
            // The background fades in at 2 per second and is fully visible after half a second.
            bgAlpha += Time.deltaTime * 2f;
            if (bgAlpha >= 1f)
            {
                bgAlpha = 1f;
            }
            if (closeWaitTimer.Update(Time.deltaTime))
            {
                openedPhase = 3;
            }
        }
        else if (openedPhase == 3)
        {
            bgAlpha -= Time.deltaTime * 2f;
            if (bgAlpha <= 0f)
            {
                bgAlpha = 0f;
            }
            // The text fade decides when the banner ends. bg falls at the same rate, so from full
            // alpha both reach 0 together after half a second.
            openedAlpha -= Time.deltaTime * 2f;
            if (openedAlpha <= 0f)
            {
                openedPhase = 0;
                openedAlpha = 0f;
                // The animator is reset before deactivation so that the next Open starts it from
                // its entry state.
                bgAnimator.SetEntryState();
                gameObject.SetActive(false);
                // The saved flag makes the early access popup appear at most once: after the
                // chapter 4 banner finishes, while EAPhase is 2.
                if(chapter == 4 && DungeonManager.EAPhase == 2 && !SaveManager.Current.GetBool("EarlyAccessPhase2", false))
                {
                    SaveManager.Current.SetBool("EarlyAccessPhase2", true);
                    UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenEarlyAccessPopup();
                }
            }
        }

        bg.alpha = bgAlpha;
        canvasGroup.alpha = openedAlpha;
    }

    public void SetRoot(UIRoot parent)
    {
    }

    public void Open()
    {
        gameObject.SetActive(true);
        // The background stays hidden until phase 2, so it plays only after the text has appeared.
        bgAnimator.gameObject.SetActive(false);

        openedPhase = 1;
        openWaitTimer.SetTimer(0f);
        closeWaitTimer.SetTimer(0f);
        
        openedAlpha = 0f;
        canvasGroup.alpha = 0f;
        bgAlpha = 0f;
    }

    public void Close()
    {
        // Fading out starts from the current alpha, so closing during phase 1 fades out text that
        // is only partly visible.
        if (openedPhase > 0) openedPhase = 3;
    }

    public void Connect(GameObject playerObject)
    {
        playerLocalDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        // Subscribes to chapter events; Disconnect removes the same handler.
        playerLocalDataStorage.OnChapterChangedClientside += OnChapterChanged;
    }

    public void Disconnect()
    {
        playerLocalDataStorage.OnChapterChangedClientside -= OnChapterChanged;
        playerLocalDataStorage = null;
    }

    private void OnChapterChanged(int chapter)
    {
        this.chapter = chapter;
        // Open and the text change happen in the same frame, so the name is correct from the first
        // visible frame. Chapters outside 0 to 6 keep whatever text was last shown.
        Open();
        if(chapter == 0)
        {
            chapterNameText.text = prologueName.ToString();
        }
        else if(chapter == 1)
        {
            chapterNameText.text = chapter1Name.ToString();
        }
        else if (chapter == 2)
        {
            chapterNameText.text = chapter2Name.ToString();
        }
        else if (chapter == 3)
        {
            chapterNameText.text = chapter3Name.ToString();
        }
        else if (chapter == 4)
        {
            chapterNameText.text = chapter4Name.ToString();
        }
        else if (chapter == 5)
        {
            chapterNameText.text = chapter5Name.ToString();
        }
        else if (chapter == 6)
        {
            chapterNameText.text = chapter6Name.ToString();
        }
    }
}

/*
 * Shows one quest objective's text and a clear stamp. Connect subscribes to the objective's
 * progress and completion events and writes its text, and Disconnect must follow it to
 * unsubscribe. A progress update rewrites the text and plays the optional progress sound.
 * Completion shows the clear mark, starts a 0.2 s shrinking stamp and plays the optional clear
 * sound. The text is rewritten when the language changes.
 */
using FMODUnity;
using TMPro;
using UnityEngine;

public class UI_QuestObjectiveElement : MonoBehaviour
{
    public TextMeshProUGUI objectiveName;
    public RectTransform clearMark;
    private bool stamping = false;
    private Timer clearMarkTimer = new Timer(0.2f);

    public QuestCheckMethod Objective { get; private set; }
    public StudioEventEmitter progressUpdateSoundEvent;
    public StudioEventEmitter clearSoundEvent;

    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    private void Update()
    {
        if (stamping == true)
        {
            // The ratio is read before the timer advances, so the first stamping frame shows size
            // 60; the mark reaches 35 halfway through and 10 at the end.
            float size = Mathf.Lerp(60f, 10f, clearMarkTimer.Ratio);
            clearMark.sizeDelta = new Vector2(size, size);
            if (clearMarkTimer.Update(Time.deltaTime))
            {
                stamping = false;
            }
        }
        else
        {
            // Outside the stamp the mark keeps its final 10×10 size.
            clearMark.sizeDelta = new Vector2(10f, 10f);
        }
    }

    public void Connect(QuestCheckMethod objective)
    {
        Objective = objective;
        Objective.OnArchive += OnObjectiveCleared;
        Objective.OnProgressUpdated += OnObjectiveProgressUpdated;
        objectiveName.text = objective.GetObjectiveString();
        // The mark stays hidden until the objective reports completion.
        clearMark.gameObject.SetActive(false);
    }

    public void Disconnect()
    {
        Objective.OnArchive -= OnObjectiveCleared;
        Objective.OnProgressUpdated -= OnObjectiveProgressUpdated;
        Objective = null;
    }

    private void OnObjectiveProgressUpdated(QuestCheckMethod objective)
    {
        objectiveName.text = objective.GetObjectiveString();
        if(progressUpdateSoundEvent)
            this.progressUpdateSoundEvent.Play();
    }

    private void OnObjectiveCleared(QuestCheckMethod objective)
    {
        clearMark.gameObject.SetActive(true);
        stamping = true;
        this.clearMarkTimer.SetTimer(0f);
        if (clearSoundEvent)
            this.clearSoundEvent.Play();
    }

    private void OnLanguageChanged(string cultureAndLanguage)
    {
        // Objective must already be set by Connect for the text to be rebuilt.
        objectiveName.text = Objective.GetObjectiveString();
    }
}

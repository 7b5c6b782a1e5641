/*
 * Shows one HUD row for a town event taken from a quest board. SetEvent stores the floor generator
 * and event, then fills the title and objective text. MarkAsCompleted shows a completed mark. The
 * language handler re-converts both texts from the stored event.
 */
using System;
using TMPro;
using UnityEngine;

public class UI_HUDQuestElement_FromQuestBoard : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI descriptionText;

    public GameObject completedMark;

    private bool isCompleted = false;
    public bool IsCompleted { get => isCompleted; }

    /// <summary>
    /// Kept out of Unity serialization and assigned through SetEvent.
    /// </summary>
    [NonSerialized]
    public FloorGenerator floorGenerator;

    private GrasslandTownEventEntity eventEntity;

    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    public void SetEvent(FloorGenerator floorGenerator, GrasslandTownEventEntity eventEntity)
    {
        this.floorGenerator = floorGenerator;
        this.eventEntity = eventEntity;

        titleText.text = KeywordDatabase.Convert(eventEntity.eventName.ToString(), true, true, true);
        descriptionText.text = KeywordDatabase.Convert(eventEntity.objectiveText.ToString(), true, true, true);
    }

    public void MarkAsCompleted()
    {
        // The guard makes repeated calls do nothing after the first, and IsCompleted never returns
        // to false.
        if (!isCompleted)
        {
            isCompleted = true;
            completedMark.SetActive(true);
        }
    }

    private void OnLanguageChanged(string cultureAndLanguage)
    {
        titleText.text = KeywordDatabase.Convert(eventEntity.eventName.ToString(), true, true, true);
        descriptionText.text = KeywordDatabase.Convert(eventEntity.objectiveText.ToString(), true, true, true);
    }
}

/*
 * Shows a stat keyword label through KeywordDatabase. It subscribes to language changes while
 * enabled and redraws on enable and on every change.
 */
using TMPro;
using UnityEngine;

public class UI_StatusName : MonoBehaviour {
    public TextMeshProUGUI text;
    public string statKeyword = "";
    public bool useKeywordColor = true;

    private KeywordEntity keywordEntity;

    private void OnEnable() {
        LocalizationManager.Instance.OnLanguageChanged += HandleLanguageChanged;
        UpdateText();
    }

    private void OnDisable() {
        LocalizationManager.Instance.OnLanguageChanged -= HandleLanguageChanged;
    }

    public void Initialize() {
        keywordEntity = KeywordDatabase.GetEntity(statKeyword);
    }

    private void HandleLanguageChanged(string language) {
        UpdateText();
    }

    private void UpdateText() {
        // Looks up the keyword on first draw if Initialize has not run yet.
        if (keywordEntity == null) {
            Initialize();
        }

        text.text = KeywordDatabase.Convert(keywordEntity.Convert_leftIcon(useKeywordColor), false);

    }
}

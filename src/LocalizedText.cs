/*
 * Keeps a UI Text showing the translation of a key. Awake caches the Text, renders the serialized
 * key and subscribes to language changes, which re-render it; OnDestroy unsubscribes.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizedText : MonoBehaviour
{
    Text text;
    public LocalizedString str = new("");

    void Awake()
    {
        text = GetComponent<Text>();
        ChangeKey(str.key);
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    void OnDestroy()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    public void ChangeKey(string key)
    {
        str.key = key;
        UpdateText();
    }

    void OnLanguageChanged(string language)
    {
        UpdateText();

    }

    void UpdateText()
    {
        // Objects without a Text component are skipped.
        if (text != null)
        {
            text.text = str.ToString();
        }
    }
}

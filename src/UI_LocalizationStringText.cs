/*
 * Shows a localized string in a text and refreshes it on enable, on a key change and on each
 * language change, optionally running it through KeywordDatabase.Convert. The handler stays
 * attached from the first successful enable until destroy.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// A text that shows the string of a localization key and shows it again when the language
/// changes.
/// </summary>
public class UI_LocalizationStringText : MonoBehaviour
{
    public TMP_Text text;
    public LocalizedString str = new LocalizedString("");
    public bool parseKeyword = true;

    private bool subscribed;

    private void Awake()
    {
        if (!text)
        {
            text = GetComponent<TMP_Text>();
        }
    }

    private void OnEnable()
    {
        var manager = LocalizationManager.Instance;
        // If the manager does not exist yet at enable, no subscription happens until a later
        // enable finds it.
        if (manager != null && !subscribed)
        {
            manager.OnLanguageChanged += OnLanguageChanged;
            subscribed = true;
        }

        UpdateText();
    }

    private void OnDestroy()
    {
        var manager = LocalizationManager.Instance;
        if (manager != null && subscribed)
        {
            manager.OnLanguageChanged -= OnLanguageChanged;
        }

        subscribed = false;
    }

    public void UpdateKey(string key)
    {
        str.key = key;
        UpdateText();
    }

    private void OnLanguageChanged(string language)
    {
        // Updates even while the object is disabled, since nothing here checks whether it is
        // active.
        UpdateText();
    }

    private void UpdateText()
    {
        if (!text)
        {
            return;
        }

        string value = str.ToString();
        text.text = parseKeyword ? KeywordDatabase.Convert(value) : value;
    }
}

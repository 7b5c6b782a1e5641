/*
 * Subscribes to language changes in Awake, applies the current language once in Start, and
 * unsubscribes in OnDestroy so the manager keeps no handler for a destroyed object.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class LocalizedFont : MonoBehaviour
{
    Text text;

    void Awake()
    {
        text = GetComponent<Text>();

        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void Start()
    {
        OnLanguageChanged(LocalizationManager.Instance.CurrentLanguage);
    }

    void OnDestroy()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    void OnLanguageChanged(string language)
    {
    }
}

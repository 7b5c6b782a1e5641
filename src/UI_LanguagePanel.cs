/*
 * Builds one button per language from LocalizationManager each time the panel opens, and destroys
 * the buttons on close. A button's click calls SelectLanguage, which saves the choice under the
 * GamePlayLanguage option, loads the language and closes the panel. Closing in turn clears the
 * buttons.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Asks for the game's language (shown on the first start, before one is chosen): one button per
/// loaded language with its own name. Choosing one stores it in the options, loads it and closes
/// the panel.
/// </summary>
public class UI_LanguagePanel : UIBase
{
    public RectTransform buttonZone;
    public UI_BratavexButton languageButtonPrefab;

    public string SelectedLanguage { get; private set; } = "";

    private readonly List<UI_BratavexButton> buttons = new List<UI_BratavexButton>();

    public override void OnOpened()
    {
        base.OnOpened();
        BuildButtons();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearButtons();
    }

    private void BuildButtons()
    {
        ClearButtons();
        var manager = LocalizationManager.Instance;
        // Without the manager, the prefab or the zone, the panel opens with no buttons.
        if (manager == null || !languageButtonPrefab || !buttonZone)
        {
            return;
        }

        foreach (string language in manager.Languages)
        {
            UI_BratavexButton button = Instantiate(languageButtonPrefab, buttonZone);
            button.gameObject.SetActive(true);
            if (button.text)
            {
                // Falls back to the language id when that language has no display name.
                button.text.text = manager.LanguageNames.TryGetValue(language, out string name) ? name : language;
            }

            string captured = language;
            button.onClick.AddListener(() => SelectLanguage(captured));
            buttons.Add(button);

            // Focus starts on the button of the language already loaded, and otherwise on the
            // first button.
            if (language == manager.CurrentLanguage)
            {
                defaultSelectable = button.gameObject;
            }
        }

        if (!defaultSelectable && buttons.Count > 0)
        {
            defaultSelectable = buttons[0].gameObject;
        }
    }

    public void SelectLanguage(string language)
    {
        // A null or empty choice is ignored and leaves the panel open.
        if (string.IsNullOrEmpty(language))
        {
            return;
        }

        SelectedLanguage = language;
        // Without an options binding the language still loads but is not saved.
        if (OptionsBinding.Instance)
        {
            OptionsBinding.Instance.Options.SetString("GamePlayLanguage", language);
            OptionsBinding.Instance.Save();
        }

        LocalizationManager.Instance.LoadLanguage(language);
        Close();
    }

    private void ClearButtons()
    {
        foreach (var button in buttons)
        {
            if (button)
            {
                Destroy(button.gameObject);
            }
        }

        buttons.Clear();
    }
}

/*
 * Swaps a text's font to the one LocalizationManager names for the current language and picks that
 * font's material for the configured style. It then asks a UI_PixelPerfectFontSizing on the same
 * object to resize the text. This runs on every enable and on each language change. The handler is
 * removed only on destroy, so a disabled text stays subscribed but skips the update.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Gives a text the font of the current language (LocalizationManager.GetFontName) with the
/// material of its style, again on every language or font change, then lets a pixel-perfect
/// sizer on the same object size it for that font.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class UI_LocalizationFontChanger : MonoBehaviour
{
    public TMP_Text text;
    [Tooltip("FontMaterials 프리셋에서 고를 스타일 이름.")]
    public string style = "Outlined";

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
        // The subscribed flag keeps repeated enable cycles from attaching the handler more than
        // once.
        if (manager != null && !subscribed)
        {
            manager.OnLanguageChanged += OnLanguageChanged;
            subscribed = true;
        }

        UpdateFont();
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

    private void OnLanguageChanged(string language)
    {
        if (isActiveAndEnabled)
        {
            UpdateFont();
        }
    }

    public void UpdateFont()
    {
        var manager = LocalizationManager.Instance;
        if (manager == null || !text)
        {
            return;
        }

        string fontName = manager.GetFontName();
        // The font is looked up first in fontAssets and then in fontAddons. If neither has it,
        // both the font and the material stay as they were.
        if (!string.IsNullOrEmpty(fontName)
            && (manager.fontAssets.TryGetValue(fontName, out TMP_FontAsset font) || manager.fontAddons.TryGetValue(fontName, out font))
            && font)
        {
            text.font = font;

            if (manager.fontMaterialPresets.TryGetValue(fontName, out FontMaterials presets) && presets)
            {
                foreach (var pair in presets.presets)
                {
                    // The first preset whose style matches is used. With no match, the previous
                    // shared material stays.
                    if (pair != null && pair.style == style && pair.material)
                    {
                        text.fontSharedMaterial = pair.material;
                        break;
                    }
                }
            }
        }

        // Resizing runs even when no font was found.
        if (TryGetComponent(out UI_PixelPerfectFontSizing sizing))
        {
            sizing.UpdateFontSize();
        }
    }
}

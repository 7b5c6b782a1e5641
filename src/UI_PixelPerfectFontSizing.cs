/*
 * Sets a TextMeshPro label's point size from a size category so text lands on consistent pixel
 * sizes. UpdateFontSize starts from the font's preset default size, or PointSize when there is no
 * preset or no font. It scales that by scaleFactor, then by a per-category multiplier chosen
 * either by the "FontSizing" device option or by the current display resolution type. The three
 * world categories get an extra play-mode correction that snaps the size to a whole multiple of
 * the screen height divided by WorldPixelScalePeriod. OnEnable runs the update once, unless a
 * UI_LocalizationFontChanger on the same object is present.
 */
using UnityEngine;
using TMPro;

public class UI_PixelPerfectFontSizing : MonoBehaviour
{
    public const int PointSize = 10;
    /// <summary>
    /// Screen-height step, in pixels, used by GetWorldPixelSnapFactor; a 1080 pixel screen gives
    /// exactly 6 steps.
    /// </summary>
    private const float WorldPixelScalePeriod = 180f;

    public TextMeshProUGUI text;
    public EPixelPerfectFontSize fontSize;

    /// <summary>
    /// Multiplies the base point size before the category multiplier, so 1.2 with a 10 pt base and
    /// Large on QHD gives 10 × 1.2 × 1.25 = 15.
    /// </summary>
    public float scaleFactor = 1f;

    UI_LocalizationFontChanger localizationFontChanger;
    /// <summary>
    /// Returns the cached sibling UI_LocalizationFontChanger, calling GetComponent again whenever
    /// the cache compares as null under Unity's object rules; with no such component the lookup
    /// repeats on every call.
    /// </summary>
    UI_LocalizationFontChanger GetLocalizationFontChanger()
    {
        if (false == localizationFontChanger)
        {
            localizationFontChanger = GetComponent<UI_LocalizationFontChanger>();
        }
        return localizationFontChanger;
    }

    private void OnEnable()
    {
        //UI_LocalizationFontChanger가 있다면 로컬라이징으로 폰트를 결정하기 때문에 이 과정을 생략한다.
        if (false != GetLocalizationFontChanger())
        {
            return;
        }

        UpdateFontSize();
    }

    /// <summary>
    /// Recomputes and applies the size; nothing here reacts on its own to a change of font,
    /// category, scaleFactor, device option or resolution, so callers invoke it again after such
    /// changes.
    /// </summary>
    public void UpdateFontSize()
    {
        // With no label assigned there is nothing to size.
        if (false == text)
        {
            return;
        }

        // Kept so the label is written only when the computed size really differs.
        float fontSizeCached = text.fontSize;

        float fontSize = PointSize;
        if (text.font)
        {
            // Presets are looked up by the font asset's name; a missing entry falls back to
            // PointSize.
            if (LocalizationManager.Instance.fontMaterialPresets.TryGetValue(text.font.name, out FontMaterials mat))
            {
                fontSize = mat.defaultFontPointSize;
            }
            else
            {
                fontSize = PointSize;
            }
        }
        else
        {
            fontSize = PointSize;
        }
        fontSize *= scaleFactor;

        // A category with no multiplier in the switch keeps the base size unchanged, and so does
        // Medium when the option is off.
        switch (this.fontSize)
        {
            case EPixelPerfectFontSize.Small:
                // When the device option "FontSizing" equals 1, a fixed multiplier applies
                // whatever the resolution; otherwise the resolution type picks it, and the final
                // else covers every resolution type other than QHD and HD.
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 0.85f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 0.75f; // 7.5 pt
                    }
                    else if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.HD)
                    {
                        fontSize *= 0.8125f; // 8.125 pt
                    }
                    else
                    {
                        fontSize *= 0.6666667f; // 6.6667 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.Large:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 1.45f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 1.25f; // 12.5 pt
                    }
                    else
                    {
                        fontSize *= 1.3333333f; // 13.3333 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.ExtraLarge:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 1.75f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 1.5f; // 15 pt
                    }
                    else
                    {
                        fontSize *= 1.6666667f; // 16.6667 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.SuperExtraLarge:
                // The only category whose multiplier ignores both the device option and the
                // resolution.
                fontSize *= 2f;
                break;

            case EPixelPerfectFontSize.ExtraSmall:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 0.5f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 0.25f; // 2.5 pt
                    }
                    else if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.HD)
                    {
                        fontSize *= 0.5f; // 5 pt
                    }
                    else
                    {
                        fontSize *= 0.3333333f; // 3.3333 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.Small_World:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 0.8f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 0.75f; // 7.5 pt
                    }
                    else if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.HD)
                    {
                        fontSize *= 0.75f;
                    }
                    else
                    {
                        fontSize *= 0.6666667f; // 6.6667 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.ExtraSmall_World:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 0.55f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 0.5f; // 5 pt
                    }
                    else if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.HD)
                    {
                        fontSize *= 0.5f;
                    }
                    else
                    {
                        fontSize *= 0.5f; // 5 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.SuperExtraSmall_World:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 0.55f;
                }
                else
                {
                    if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.QHD)
                    {
                        fontSize *= 0.5f;
                    }
                    else if (DisplayManager.CurrentResolutionType == DisplayManager.ResolutionType.HD)
                    {
                        fontSize *= 0.5f;
                    }
                    else
                    {
                        fontSize *= 0.3333333f; // 3.3333 pt
                    }
                }
                break;

            case EPixelPerfectFontSize.Medium:
                if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1)
                {
                    fontSize *= 1.1f;
                }
                break;
        }

        // Applied only in play mode, and only to the three world categories that IsWorldFontSize
        // tests for.
        if (Application.isPlaying && IsWorldFontSize(this.fontSize))
        {
            fontSize *= GetWorldPixelSnapFactor();
        }

        // Approximately tolerates float noise, so a recomputed size that matches the current one
        // up to rounding leaves the label untouched.
        if (false == Mathf.Approximately(fontSizeCached, fontSize))
        {
            text.fontSize = fontSize;
        }
    }

    static bool IsWorldFontSize(EPixelPerfectFontSize type)
    {
        return type == EPixelPerfectFontSize.Small_World ||
               type == EPixelPerfectFontSize.ExtraSmall_World ||
               type == EPixelPerfectFontSize.SuperExtraSmall_World;
    }

    /// <summary>
    /// Returns round(H/180) divided by H/180, with at least one step. H = 1080 gives 6/6 = 1. H =
    /// 1000 gives 5.556, rounded to 6, so about 1.08. H = 100 gives 0.556, raised to 1, so 1.8. A
    /// non-positive height returns 1 so there is no division by zero.
    /// </summary>
    static float GetWorldPixelSnapFactor()
    {
        int screenHeight = Screen.height;
        if (screenHeight <= 0)
        {
            return 1f;
        }

        float exactFactor = screenHeight / WorldPixelScalePeriod;
        return Mathf.Max(1f, Mathf.Round(exactFactor)) / exactFactor;
    }
}

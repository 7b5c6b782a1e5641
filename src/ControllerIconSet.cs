using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Button glyphs of one controller (or of the keyboard), looked up by control name such as
/// "buttonSouth", "dpad/left" or "leftShoulder".
/// </summary>
[CreateAssetMenu(menuName = "Bratavex/ControllerIconSet")]
public class ControllerIconSet : ScriptableObject
{
    [Serializable]
    public class ButtonIcon
    {
        public string name;
        public Sprite sprite;
    }

    [Tooltip("입력 장치 레이아웃 이름. 예: DualShock, XboxOne, Keyboard")]
    public string controllerName;
    public List<ButtonIcon> icons = new List<ButtonIcon>();

    /// <summary>
    /// The sprite of the named control: an exact name first, then one that matches without case,
    /// spaces and path separators ("Button South" finds "buttonSouth"). Null when none matches.
    /// </summary>
    public Sprite FindButtonIcon(string buttonName)
    {
        if (string.IsNullOrEmpty(buttonName))
        {
            return null;
        }

        foreach (ButtonIcon icon in icons)
        {
            if (icon != null && icon.name == buttonName)
            {
                return icon.sprite;
            }
        }

        string key = Normalize(buttonName);
        foreach (ButtonIcon icon in icons)
        {
            if (icon != null && Normalize(icon.name) == key)
            {
                return icon.sprite;
            }
        }
        return null;
    }

    private static string Normalize(string name)
    {
        if (name == null) return "";
        return name.Replace(" ", "").Replace("/", "").Replace("<", "").Replace(">", "").ToLowerInvariant();
    }
}

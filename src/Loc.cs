/*
 * Replaces {KEYWORD} placeholders in localized strings and, for the ko-KR language only, passes
 * the result through ReplaceJosa when it contains an opening parenthesis. Keyword values may be
 * wrapped in a rich-text color tag. Each Convert overload substitutes first and then checks the
 * current language from LocalizationManager. Placeholders are therefore filled in every language,
 * while the Korean pass runs last, on text that is already filled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Loc
{
    /// <summary>
    /// One placeholder substitution; changeColor decides whether the value is wrapped in a color
    /// tag.
    /// </summary>
    [Serializable]
    public struct KeywordValue
    {
        public string keyword;
        public string value;

        public bool changeColor;
        public Color color;
        /// <summary>
        /// Plain substitution: the value is inserted without a color tag.
        /// </summary>
        public KeywordValue(string keyword, string value)
        {
            this.keyword = keyword;
            this.value = value;

            changeColor = false;
            color = Color.white;
        }

        public KeywordValue(string keyword, string value, Color color)
        {
            this.keyword = keyword;
            this.value = value;
            changeColor = true;
            this.color = color;
        }

        /// <summary>
        /// Because KeywordValue is a struct, this changes the variable it is called on, not a copy
        /// already stored in a list.
        /// </summary>
        public void ChangeColor(Color color)
        {
            changeColor = true;
            this.color   = color;
        }
    }

    /// <summary>
    /// Keyword names shared by localized texts, written as {NAME} in the text; a number is appended
    /// for numbered ones, e.g. Key.STAT + 0 is "STAT0".
    /// </summary>
    public static class Key
    {
        public const string ADD = "ADD";
        public const string BASE_PER = "BASE_PER";
        public const string BASE_STAT = "BASE_STAT";
        public const string BASIC_ATTACK_DAMAGE = "BASIC_ATTACK_DAMAGE";
        public const string DAMAGE = "DAMAGE";
        public const string DEFAULT_DMG = "DEFAULT_DMG";
        public const string ELEMENTAL = "ELEMENTAL";
        public const string ELEMENTALDAMAGE = "ELEMENTALDAMAGE";
        public const string ICE_DMG = "ICE_DMG";
        public const string STAT = "STAT";
        public const string TIME = "TIME";
        public const string VAL = "VAL";
        public const string VALUE = "VALUE";
    }

    /// <summary>
    /// Looks up key in the current language's text; LocalizedString.ToString routes through here.
    /// </summary>
    public static string _(string key)
    {
        return LocalizationManager.Instance.GetText(LocalizationManager.Instance.CurrentLanguage, key);
    }

    public static string Convert(string str, string keyword, string convertValue, Color keywordColor)
    {
        // The bare keyword is tested but only the braced form is replaced, so text holding the
        // word without braces comes back unchanged.
        if (str.Contains(keyword))
        {
            // Example: "Deals {DAMAGE}" with keyword DAMAGE, value 30 and red becomes "Deals
            // <color=#FF0000FF>30</color>", the hex being RRGGBBAA.
            str = str.Replace("{" + keyword + "}", ("<color=#" + ColorUtility.ToHtmlStringRGBA(keywordColor) + ">" + convertValue + "</color>"));
        }
        // Non-Korean languages return here, skipping the particle pass.
        if(LocalizationManager.Instance.CurrentLanguage != "ko-KR")
        {
            return str;
        }

        if(str.Contains("("))
        {
            str = Myevan.Korean.ReplaceJosa(str, KeywordDatabase.ResolveTagDisplayText);
        }
        return str;
    }

    /// <summary>
    /// Passing josa as false skips the ko-KR pass even when the current language matches.
    /// </summary>
    public static string Convert(string str, string keyword, string convertValue, bool josa = true)
    {
        if (str.Contains(keyword))
        {
            str = str.Replace("{" + keyword + "}", convertValue.ToString());
        }

        if (LocalizationManager.Instance.CurrentLanguage != "ko-KR")
        {
            return str;
        }

        if (josa && str.Contains("("))
        {
            str = Myevan.Korean.ReplaceJosa(str, KeywordDatabase.ResolveTagDisplayText);
        }
        return str;
    }

    public static string Convert(string str, List<KeywordValue> keywordValues, bool josa = true)
    {
        if(keywordValues != null)
        {
            // Entries apply in list order, so a value that itself contains a later entry's
            // {KEYWORD} is replaced by that later entry too.
            foreach (var kw in keywordValues)
            {
                if (str.Contains(kw.keyword))
                {
                    if (kw.changeColor)
                    {
                        str = str.Replace("{" + kw.keyword + "}", ("<color=#" + ColorUtility.ToHtmlStringRGBA(kw.color) + ">" + kw.value + "</color>"));
                    }
                    else
                    {
                        str = str.Replace("{" + kw.keyword + "}", kw.value);
                    }
                }
            }
        }

        if (LocalizationManager.Instance.CurrentLanguage != "ko-KR")
        {
            return str;
        }

        if(josa && str.Contains("("))
        {
            str = Myevan.Korean.ReplaceJosa(str, KeywordDatabase.ResolveTagDisplayText);
        }
        return str;
    }

    /// <summary>
    /// Works like the list overload but has no josa flag, so the ko-KR pass always runs; an
    /// explicitly null array skips substitution.
    /// </summary>
    public static string Convert(string str, params KeywordValue[] keywordValues)
    {
        if(keywordValues != null)
        {
            foreach (var kw in keywordValues)
            {
                if (str.Contains(kw.keyword))
                {
                    if (kw.changeColor)
                    {
                        str = str.Replace("{" + kw.keyword + "}", ("<color=#" + ColorUtility.ToHtmlStringRGBA(kw.color) + ">" + kw.value + "</color>"));
                    }
                    else
                    {
                        str = str.Replace("{" + kw.keyword + "}", kw.value);
                    }
                }
            }
        }

        if (LocalizationManager.Instance.CurrentLanguage != "ko-KR")
        {
            return str;
        }

        if (str.Contains("("))
        {
            str = Myevan.Korean.ReplaceJosa(str, KeywordDatabase.ResolveTagDisplayText);
        }
        return str;
    }
}

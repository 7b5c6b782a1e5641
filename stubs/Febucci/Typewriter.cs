// Stand-in for Febucci Text Animator (Febucci.UI.Core, Febucci.UI): the typewriter. ShowText puts
// the text into the TMP component beside it and reveals it a character at a time as the loop runs.
using TMPro;
using UnityEngine;

namespace Febucci.UI.Core
{
    public abstract class TypewriterCore : MonoBehaviour
    {
        public bool useTypeWriter = true;

        private TMP_Text textComponent;
        private float typewriterSpeed = 1f;
        private int visibleCount;
        private int totalCount;
        private string plainText = "";
        private float waitLeft;

        /// <summary>
        /// True while characters of the last text are still being revealed.
        /// </summary>
        public bool isShowingText { get; private set; }

        /// <summary>
        /// Sets the text and starts revealing it (at once, when the typewriter is off).
        /// </summary>
        public void ShowText(string text)
        {
            if (textComponent == null)
            {
                textComponent = GetComponent<TMP_Text>();
            }
            text = text ?? "";
            plainText = StripTags(text);
            totalCount = plainText.Length;
            if (textComponent != null)
            {
                textComponent.text = text;
            }
            if (!useTypeWriter || totalCount == 0)
            {
                SetVisible(totalCount);
                isShowingText = false;
                return;
            }
            SetVisible(0);
            waitLeft = 0f;
            isShowingText = true;
        }

        /// <summary>
        /// Multiplies the reveal speed (1 is the normal speed).
        /// </summary>
        public void SetTypewriterSpeed(float value)
        {
            typewriterSpeed = Mathf.Max(0.001f, value);
        }

        /// <summary>
        /// The time to wait after this character appears.
        /// </summary>
        protected abstract float GetWaitAppearanceTimeOf(char character);

        protected virtual void Update()
        {
            if (!isShowingText)
            {
                return;
            }
            waitLeft -= Time.unscaledDeltaTime * typewriterSpeed;
            while (waitLeft <= 0f && visibleCount < totalCount)
            {
                char shown = plainText[visibleCount];
                SetVisible(visibleCount + 1);
                waitLeft += GetWaitAppearanceTimeOf(shown);
            }
            if (visibleCount >= totalCount)
            {
                isShowingText = false;
            }
        }

        private void SetVisible(int count)
        {
            visibleCount = count;
            if (textComponent != null)
            {
                textComponent.maxVisibleCharacters = count;
            }
        }

        // Rich-text tags take no visible place, as TMP counts characters.
        private static string StripTags(string text)
        {
            var plain = new System.Text.StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        i = close + 1;
                        continue;
                    }
                }
                plain.Append(text[i]);
                i++;
            }
            return plain.ToString();
        }
    }
}

namespace Febucci.UI
{
    /// <summary>
    /// Reveals one character after another, waiting longer after punctuation.
    /// </summary>
    public class TypewriterByCharacter : Core.TypewriterCore
    {
        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;
        public float waitMiddle = 0.2f;

        protected override float GetWaitAppearanceTimeOf(char character)
        {
            switch (character)
            {
                case '.':
                case '!':
                case '?':
                    return waitLong;
                case ',':
                case ';':
                case ':':
                    return waitMiddle;
                default:
                    return waitForNormalChars;
            }
        }
    }
}

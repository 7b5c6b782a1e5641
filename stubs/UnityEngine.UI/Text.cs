// Stand-in for the Unity engine (UnityEngine.UI): the legacy Text (the string held, preferred sizes measured with a
// simple font model: advances proportional to the font size).
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex s_Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private bool m_HorizontalWrap = true;

        protected Text()
        {
        }

        public virtual string text
        {
            get => m_Text;
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int fontSize
        {
            get => m_FontSize;
            set
            {
                // This setter neither skips an unchanged size nor marks the vertices dirty. It
                // only marks the layout dirty. Unity returns early on an equal size and otherwise
                // marks both the vertices and the layout dirty.
                m_FontSize = value;
                SetLayoutDirty();
            }
        }

        public bool supportRichText
        {
            get => m_RichText;
            // This stub only stores the flag, while Unity also marks the vertices and layout
            // dirty. The next Measure still reads the new value.
            set => m_RichText = value;
        }

        public float lineSpacing
        {
            get => m_LineSpacing;
            // Only the value is stored here, while Unity also marks the vertices and layout dirty.
            // Measure still scales the height by it.
            set => m_LineSpacing = value;
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;

        /// <summary>
        /// The width of the longest line, without wrapping.
        /// </summary>
        public virtual float preferredWidth => Measure(float.PositiveInfinity).x;

        /// <summary>
        /// The height of the text wrapped at the current width.
        /// </summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = rectTransform != null && m_HorizontalWrap ? rectTransform.rect.width : float.PositiveInfinity;
                return Measure(width > 0f ? width : float.PositiveInfinity).y;
            }
        }

        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        private Vector2 Measure(float wrapWidth)
        {
            string shown = m_RichText ? s_Tags.Replace(m_Text, string.Empty) : m_Text;
            if (shown.Length == 0)
            {
                return Vector2.zero;
            }
            int lines = 0;
            float maxWidth = 0f;
            foreach (string paragraph in shown.Split('\n'))
            {
                float x = 0f;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = Width(word);
                    float space = x > 0f ? m_FontSize * 0.25f : 0f;
                    if (x > 0f && x + space + w > wrapWidth)
                    {
                        maxWidth = Mathf.Max(maxWidth, x);
                        lines++;
                        x = w;
                    }
                    else
                    {
                        x += space + w;
                    }
                }
                maxWidth = Mathf.Max(maxWidth, x);
            }
            return new Vector2(maxWidth, lines * m_FontSize * 1.15f * m_LineSpacing);
        }

        private float Width(string s)
        {
            float w = 0f;
            foreach (char c in s)
            {
                w += (c >= 0x1100 ? 1f : 0.5f) * m_FontSize;
            }
            return w;
        }
    }
}
